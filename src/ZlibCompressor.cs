/*
 * Produces a zlib stream around a raw Deflate compressor by running a three-phase state machine
 * over the caller's output buffers. The 2-byte header is written first, then the compressor's
 * output, then the Adler-32 of all input, which SetInput keeps up to date. Header or trailer bytes
 * that do not fit in one output buffer are held back and emitted at the start of the next Deflate
 * call. Callers alternate SetInput and Deflate according to State, and call EndStream once the
 * state is Finished to rearm the instance for another stream.
 */
using System;

/// <summary>
/// Wraps raw Deflate output into the zlib format (header and Adler-32 trailer).
/// </summary>
internal class ZlibCompressor : IStreamReader
{
    private readonly DeflateCompressor _compressor;
    private readonly int _level;
    private readonly bool _writeHeader;
    private readonly bool _computeChecksum;
    private int _produced;
    private uint _pendingValue;
    private int _pendingBytes;
    private DeflatePhase _phase;
    private bool _deflate64;
    private bool _trailerDeferred;
    private CompressionState _state = CompressionState.NeedsInput;
    private uint _adler = 1u;

    /// <summary>
    /// The defaults are level 6, a 49152-byte buffer, a header and an Adler-32 trailer.
    /// </summary>
    public ZlibCompressor() : this(false, 6, 49152, true, true)
    {
    }

    public ZlibCompressor(int level) : this(false, level, 49152, true, true)
    {
    }

    public ZlibCompressor(bool deflate64, int level, int bufferSize, bool writeHeader, bool computeChecksum)
    {
        _level = level;
        _compressor = new DeflateCompressor(deflate64, level, bufferSize, 9);
        _writeHeader = writeHeader;
        _computeChecksum = computeChecksum;
        _phase = writeHeader ? DeflatePhase.Header : DeflatePhase.Body;
        _deflate64 = deflate64;
    }

    public CompressionState State
    {
        get { return _state; }
    }

    public void SetInput(byte[] buffer, int offset, int count, ReadOptions options)
    {
        // Input is only accepted while the previous input has been fully drained into output.
        if (_state != CompressionState.NeedsInput)
            throw new InvalidOperationException(StringLookup.GetString(36271));
        if (buffer == null)
            throw new ArgumentNullException(StringLookup.GetString(29800), StringLookup.GetString(36452));
        if (offset < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), offset, StringLookup.GetString(36093));
        if (count < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
        if (offset + count > buffer.Length)
            throw new ArgumentException(StringLookup.GetString(35990));

        // The checksum covers the uncompressed input, in the order it is handed over.
        if (_computeChecksum)
            _adler = Adler32.Update(_adler, buffer, offset, count);

        _compressor.SetInput(buffer, offset, count, options);
        _state = _compressor.State;
    }

    public int Deflate(byte[] buffer, int offset, int count)
    {
        if (_state != CompressionState.HasOutput)
            throw new InvalidOperationException(StringLookup.GetString(36359));
        if (buffer == null)
            throw new ArgumentNullException(StringLookup.GetString(9072), StringLookup.GetString(36603));
        if (offset < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), offset, StringLookup.GetString(36093));
        if (count < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
        if (offset + count > buffer.Length)
            throw new ArgumentException(StringLookup.GetString(35990));

        // _produced counts every byte written during this call, including header, trailer and
        // pending bytes.
        _produced = 0;

        // finish bytes that did not fit into the previous output buffer
        if (_pendingBytes > 0)
        {
            // _pendingBytes is cleared before the call, because WriteBigEndian sets it again if
            // the buffer is still too small.
            int pending = _pendingBytes;
            _pendingBytes = 0;
            WriteBigEndian(_pendingValue, pending, buffer, ref offset, ref count);
        }

        while (count > 0)
        {
            switch (_phase)
            {
                case DeflatePhase.Header:
                    {
                        // CINFO is log2 of the window size minus 8, so a 32K window gives 7 and
                        // deflate64's 64K gives 8. The method value 8 means Deflate.
                        int windowInfo = (_deflate64 ? 16 : 15) - 8;
                        int method = 8;
                        int cmf = windowInfo << 4 | method;

                        int levelFlag;
                        // Levels 0-1 map to 0, level 6 to 2, levels 2-5, 7 and 8 to 1, and levels
                        // 9 and above to 3.
                        if (_level < 2)
                            levelFlag = 0;
                        else if (_level == 6)
                            levelFlag = 2;
                        else if (_level < 9)
                            levelFlag = 1;
                        else
                            levelFlag = 3;

                        int presetDictionary = 0;
                        int flg = levelFlag << 6 | presetDictionary << 5;
                        int header = cmf << 8 | flg;
                        // The low five flag bits are zero here, so the OR adds the check value
                        // that makes the 16-bit header a multiple of 31. For level 6 without
                        // deflate64, 0x7880 leaves a remainder of 3, so 28 is added, giving
                        // 0x789C.
                        int remainder = header % 31;
                        if (remainder > 0)
                            header |= 31 - remainder;

                        _phase = DeflatePhase.Body;
                        WriteBigEndian((uint)header, 2, buffer, ref offset, ref count);
                        break;
                    }

                case DeflatePhase.Body:
                    {
                        int written = _compressor.Deflate(buffer, offset, count);
                        _produced += written;
                        // Without a checksum, no trailer is written and the compressor's state is
                        // passed straight through.
                        if (_compressor.State == CompressionState.Finished && _computeChecksum)
                        {
                            offset += written;
                            count -= written;
                            _phase = DeflatePhase.Trailer;
                            break;
                        }
                        _state = _compressor.State;
                        return _produced;
                    }

                case DeflatePhase.Trailer:
                    // The deferred trailer's remaining bytes were already flushed at the top of
                    // this call, so the stream can now finish.
                    if (_trailerDeferred)
                    {
                        _trailerDeferred = false;
                        _state = CompressionState.Finished;
                        return _produced;
                    }
                    if (WriteBigEndian(_adler, 4, buffer, ref offset, ref count))
                    {
                        _state = CompressionState.Finished;
                        return _produced;
                    }
                    // Ending with a deferred trailer leaves the state at HasOutput, so the caller
                    // comes back for the rest of the checksum.
                    _trailerDeferred = true;
                    break;
            }
        }

        _state = CompressionState.HasOutput;
        return _produced;
    }

    // Writes the value most significant byte first; returns false when the output buffer was too small.
    private bool WriteBigEndian(uint value, int byteCount, byte[] buffer, ref int offset, ref int count)
    {
        // Example with a 4-byte Adler value and 1 byte of room: the top byte is written and 3
        // bytes stay pending. The next call recomputes a 16-bit shift, so it emits the remaining
        // lower three bytes in order.
        int shift = (byteCount - 1) << 3;
        while (byteCount > 0 && count > 0)
        {
            buffer[offset++] = (byte)(value >> shift);
            byteCount--;
            count--;
            _produced++;
            shift -= 8;
        }

        if (byteCount <= 0)
            return true;

        _pendingValue = value;
        _pendingBytes = byteCount;
        _state = CompressionState.HasOutput;
        return false;
    }

    public int EndStream()
    {
        if (_state != CompressionState.Finished)
            throw new InvalidOperationException(StringLookup.GetString(36859));

        // Everything is returned to the state of a new stream: the checksum seed is 1 and the
        // first phase depends on whether a header is written.
        _adler = 1;
        _phase = _writeHeader ? DeflatePhase.Header : DeflatePhase.Body;
        _state = CompressionState.NeedsInput;
        return _compressor.EndStream();
    }

    private enum DeflatePhase
    {
        Header = 0,
        Body = 1,
        Trailer = 2,
    }
}
