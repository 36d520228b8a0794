using System;

internal interface IStreamReader
{
    SeekOrigin2 Origin { get; }

    void SetInput(byte[] buffer, int offset, int count, ReadOptions options);

    int Deflate(byte[] buffer, int offset, int count);

    int EndStream();
}

internal interface IBufferedStream : IStreamReader
{
    bool CanSeek { get; }
}

internal enum BlockMode
{
    Stored = 0,
    Compressed = 1,
}

[Flags]
internal enum ReadOptions
{
    None = 0,
    Partial = 1,
    /// <summary>
    /// Full (3) includes Partial (1), and Finish (5) also includes Partial, so test bits rather
    /// than whole values.
    /// </summary>
    Full = 3,
    Finish = 5,
}

internal enum SeekOrigin2
{
    /// <summary>
    /// Values start at 1, not 0 like System.IO.SeekOrigin, so they cannot be cast across.
    /// </summary>
    Begin = 1,
    Current = 2,
    End = 3,
}

internal enum FileAccess2
{
    None = 0,
    Read = 1,
    ReadWrite = 3,
    Append = 4,
    ReadAppend = 5,
    WriteAppend = 6,
    All = 15,
}

internal enum FileShare2
{
    None = 0,
    Read = 1,
    Write = 2,
}

internal static class Limits
{
    /// <summary>
    /// 15 window bits gives a 32 KB window (2^15).
    /// </summary>
    internal const int MaxWindowBits = 15;
    internal const int MaxBitLength = 16;
}
