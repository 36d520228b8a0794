/*
 * Logger that discards everything: a single shared instance whose level is set to Off and whose
 * write methods are all empty.
 */
using Rebex;

internal class NullLogger: LogWriterBase, ILogSink {
    public static readonly NullLogger Instance = new NullLogger();

    private NullLogger() {
        Level = LogLevel.Off;
    }

    public void Write(LogLevel level, string className, string data) { }

    public void Write(LogLevel level, string className, string data, byte[] buffer, int offset, int count) { }

    protected override void WriteRaw(string data) { }
}
