/// <summary>
/// Shared static boolean switches, assigned once by the static constructor before first use.
/// </summary>
internal class Flags
{
    static Flags()
    {
        Enabled = true;
        Disabled = false;
        Started = true;
        Ready = true;
        Stopped = false;
    }

    public static bool Enabled, Disabled, Started, Ready, Stopped;
}
