/*
 * Declares connection contracts: async readers and sources over byte segments that can also be
 * flushed, closed and disposed, a timed socket-like stream, a leveled log sink and the enums for
 * trace settings.
 */
using System;
using System.Threading.Tasks;
using Rebex;

internal interface IClosable
{
    Task CloseAsync();
}

internal interface IAsyncReader : IFlushable, IDisposable, IClosable
{
    Task<int> ReadSegmentAsync(ArraySegment<byte> buffer);

    Task CloseAsync2();
}

internal interface IAsyncSource : IFlushable, IDisposable, IClosable
{
    Task<int> ReadSegmentAsync2(ArraySegment<byte> buffer);
}

[Flags]
internal enum ConnectionOptions
{
    None = 0,
    NoDelay = 1,
}

internal interface ITimedStream
{
    int Timeout { get; set; }

    bool Poll(int microSeconds);

    int Receive(byte[] buffer, int offset, int count);

    int Send(byte[] buffer, int offset, int count);

    void Close();
}

internal interface ILogSink
{
    LogLevel Level { get; }

    void Write(LogLevel level, string area, string message);

    void Write(LogLevel level, string area, string message, byte[] data, int offset, int length);
}

internal enum Trace2
{
    Enabled = 16,
    Disabled = 0,
    Native = 16,
}

[Flags]
internal enum TraceFlags
{
    Errors = 1,
    Warnings = 2,
    Info = 16,
    Verbose = 2048,
    Data = 65536,
    None = 0,
    /// <summary>
    /// Delegate, MutualAuth, Confidentiality and Integrity reuse the values of Errors, Warnings,
    /// Info and Data, so a flag test cannot tell the two names of a pair apart.
    /// </summary>
    Delegate = 1,
    MutualAuth = 2,
    Confidentiality = 16,
    Integrity = 65536,
}

[Flags]
internal enum TraceOption
{
    Timestamp = 1,
    ThreadId = 2,
    /// <summary>
    /// Inbound shares the value 1 with Timestamp.
    /// </summary>
    Inbound = 1,
}
