/// <summary>
/// Wraps a stream in a WriteTrackingStream for the given node after checking stream and node for
/// null. A stream that already is a WriteTrackingStream comes back as it is, and the wrapper
/// argument is then ignored.
/// </summary>
internal static class StreamExtensions
{
    public static global::System.IO.Stream TrackWrites(this global::System.IO.Stream stream, global::INode node, global::StreamWrapper2 wrapper)
    {
        if (stream == null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(40277));
        }
        if (node == null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(40262));
        }
        global::WriteTrackingStream tracking = stream as global::WriteTrackingStream;
        if (tracking != null)
        {
            return tracking;
        }
        return new global::WriteTrackingStream(stream, wrapper, node);
    }
}
