/*
 * Declares the contracts and constants for a deflate-style stream stage: a reader takes input
 * through SetInput with ReadOptions, yields output into caller buffers through Deflate and ends
 * with EndStream, alongside enums for block types, flush options and file access.
 */
using System;

internal interface IStreamReader
{
    CompressionState State { get; }

    void SetInput(byte[] buffer, int offset, int count, ReadOptions options);

    int Deflate(byte[] buffer, int offset, int count);

    int EndStream();
}

internal interface IBufferedStream : IStreamReader
{
    bool IsFinished { get; }
}

internal enum DeflateBlockType
{
    Stored = 0,
    /// <summary>
    /// Fixed shares value 1 with Compressed, so the two names are interchangeable.
    /// </summary>
    Compressed = 1,
    Fixed = 1,
    Dynamic = 2,
}

[Flags]
internal enum ReadOptions
{
    None = 0,
    Partial = 1,
    /// <summary>
    /// Full (3) and Finish (5) both include the Partial bit 1, so a HasFlag(Partial) test is true
    /// for either of them.
    /// </summary>
    Full = 3,
    Finish = 5,
    NoFlush = None,
    Flush = Partial,
    PartialFlush = 2,
    SyncFlush = Full,
}

internal enum SeekOrigin2
{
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
    ReadFinalFlag = 0,
    ReadBlockType = 16,
    ReadStoredLength = 17,
    ReadStoredLengthComplement = 18,
    ReadDynamicHeader = 19,
    ReadBlockData = 20,
    StartBlock = 21,
    FinalBit = 22,
    BlockType = 23,
    StoredLength = 24,
    StoredLengthComplement = 25,
    TreeHeader = 26,
    BlockData = 27,
}

internal enum FileShare2
{
    None = 0,
    Read = 1,
    Write = 2,
}

internal static class Limits
{
    internal const int MaxWindowBits = 15;
    internal const int MaxBitLength = 16;
}
