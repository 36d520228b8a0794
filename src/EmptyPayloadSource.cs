/// <summary>
/// Provides a cached delegate that, for any collector, returns an already completed task holding an
/// empty byte segment.
/// </summary>
internal static class EmptyPayloadSource {
    private static System.Func<EntryCollector, System.Threading.Tasks.Task<Segment<byte>>> emptyProvider;

    public static System.Func<EntryCollector, System.Threading.Tasks.Task<Segment<byte>>> GetEmptyProvider() {
        // The delegate is built on first use, and later calls return the stored one.
        if (emptyProvider == null) {
            emptyProvider = new System.Func<EntryCollector, System.Threading.Tasks.Task<Segment<byte>>>(GetEmpty);
        }

        return emptyProvider;
    }

    private static System.Threading.Tasks.Task<Segment<byte>> GetEmpty(EntryCollector _state) {
        return TaskExtensions2.ToTask<Segment<byte>>(Segment<byte>.Empty);
    }
}
