/*
 * Reads a zlib stream by peeling off the 2-byte header, passing the body to an Inflater and then
 * matching a 4-byte big-endian Adler-32 trailer against a checksum of the produced output. Header
 * and trailer bytes may arrive split across SetInput calls, so they are gathered in _headerBytes,
 * with _pendingCount tracking how many are still missing. Each input buffer is remembered so that,
 * once the body finishes, the bytes the Inflater did not consume can be fed back as trailer input.
 * EndStream reports how many input bytes were left after the stream and resets the instance for
 * reuse.
 */
using System;
using Rebex.IO.Compression;

/// <summary>
/// Decompresses data in the zlib format, validating its header and Adler-32 trailer.
/// </summary>
internal class ZlibDecompressor : IBufferedStream, IStreamReader
{
    private readonly Inflater _inflater;
    private bool _hasHeader;
    private bool _verifyChecksum;
    private bool _isFresh;
    private byte[] _inputBuffer;
    private int _inputOffset;
    private int _inputCount;
    private CompressionState _state;
    private uint _adler;
    private int _pendingCount;
    private InflatePhase _phase;
    private bool _deflate64;
    private byte[] _headerBytes = new byte[4];

    /// <summary>
    /// The header and checksum options may only change before the first input is supplied.
    /// </summary>
    protected bool HasHeader
    {
        get { return _hasHeader; }
        set
        {
            if (!IsFresh)
                throw new InvalidOperationException(StringLookup.GetString(38714));
            _hasHeader = value;
        }
    }

    protected bool VerifyChecksum
    {
        get { return _verifyChecksum; }
        set
        {
            if (!IsFresh)
                throw new InvalidOperationException(StringLookup.GetString(38714));
            _verifyChecksum = value;
        }
    }

    protected bool IsFresh
    {
        get { return _isFresh; }
    }

    public bool IsFinished
    {
        get { return _inflater.IsFinished; }
    }

    public CompressionState State
    {
        get { return _state; }
    }

    public ZlibDecompressor() : this(false, true, true)
    {
    }

    public ZlibDecompressor(bool deflate64, bool hasHeader, bool verifyChecksum)
    {
        _deflate64 = deflate64;
        _inflater = new Inflater(deflate64);
        _hasHeader = hasHeader;
        _verifyChecksum = verifyChecksum;
        Reset();
    }

    /// <summary>
    /// _phase is not reset here; Inflate picks it on the next fresh call.
    /// </summary>
    private void Reset()
    {
        _isFresh = true;
        _inputBuffer = null;
        _adler = 1u;
        _state = CompressionState.NeedsInput;
    }

    protected void CheckArguments(byte[] buffer, int offset, int count, ReadOptions options)
    {
        if (_state != CompressionState.NeedsInput)
            throw new InvalidOperationException(StringLookup.GetString(36271));
        if (options != ReadOptions.None)
            throw new ArgumentException(StringLookup.GetString(34932), StringLookup.GetString(34829));
        if (buffer == null)
            throw new ArgumentNullException(StringLookup.GetString(29800), StringLookup.GetString(36452));
        if (offset < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), offset, StringLookup.GetString(36093));
        if (count < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
        if (offset + count > buffer.Length)
            throw new ArgumentException(StringLookup.GetString(35990));
    }

    public void SetInput(byte[] buffer, int offset, int count, ReadOptions options)
    {
        CheckArguments(buffer, offset, count, options);
        Inflate(buffer, offset, count, options);
    }

    protected void Inflate(byte[] buffer, int offset, int count, ReadOptions options)
    {
        // A fresh stream expects 2 header bytes, or goes straight to the body when there is no
        // header.
        if (_isFresh)
        {
            if (_hasHeader)
            {
                _phase = InflatePhase.Header;
                _pendingCount = 2;
            }
            else
            {
                _phase = InflatePhase.Body;
                _pendingCount = 0;
            }
        }
        _isFresh = false;

        // collect header or trailer bytes, most significant byte first
        for (; _pendingCount > 0 && count > 0; count--)
        {
            // Bytes are stored from the highest index down, so the first byte that arrives lands
            // at the top. For the header, CMF ends up at [1] and FLG at [0]; for the trailer, the
            // most significant byte ends up at [3].
            _headerBytes[--_pendingCount] = buffer[offset++];
        }

        if (_phase == InflatePhase.Header)
        {
            // A header split across calls waits here, with the state still NeedsInput, until both
            // bytes have arrived.
            if (_pendingCount != 0)
                return;

            byte cmf = _headerBytes[1];
            byte flg = _headerBytes[0];
            if (!IsValidHeader(cmf, flg))
                throw new InvalidCompressedDataException(StringLookup.GetString(38860));
            if (!IsDeflateMethod(cmf))
                throw new InvalidCompressedDataException(StringLookup.GetString(38897));

            int windowInfo = cmf >> 4;
            // A CINFO of 7 allows up to a 32K window. Deflate64 also allows 8.
            if (windowInfo > (_deflate64 ? 8 : 7))
                throw new InvalidCompressedDataException(StringLookup.GetString(38790));

            // Streams with a preset dictionary are rejected, because nothing here can supply one.
            int presetDictionary = flg >> 5 & 1;
            if (presetDictionary != 0)
                throw new InvalidCompressedDataException(StringLookup.GetString(36957));

            _phase = InflatePhase.Body;
        }

        if (_phase == InflatePhase.Body)
        {
            // If the input held only header bytes, the state stays NeedsInput so the next buffer
            // goes to the body.
            if (count <= 0)
                return;

            // The buffer is kept so that Deflate can later locate the unconsumed bytes after the
            // compressed data.
            _inputBuffer = buffer;
            _inputOffset = offset;
            _inputCount = count;
            _inflater.SetInput(buffer, offset, count, options);
            _state = _inflater.State;
            return;
        }

        if (_phase == InflatePhase.Trailer)
        {
            if (_pendingCount != 0)
                return;

            // The four collected bytes are reassembled big-endian.
            uint checksum = (uint)(_headerBytes[3] << 24 | _headerBytes[2] << 16 | _headerBytes[1] << 8 | _headerBytes[0]);
            if (checksum != _adler)
                throw new InvalidCompressedDataException(StringLookup.GetString(36968));

            _state = CompressionState.Finished;
            // Whatever follows the trailer in this buffer is kept as the leftover count that
            // EndStream returns.
            _inputCount = count;
        }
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

        int produced = _inflater.Deflate(buffer, offset, count);
        _state = _inflater.State;
        // The checksum is computed over the decompressed bytes only.
        if (_verifyChecksum)
            _adler = Adler32.Update(_adler, buffer, offset, produced);

        if (_state == CompressionState.Finished)
        {
            // remaining is the number of bytes at the end of the last input buffer that the
            // Inflater did not use.
            int remaining = _inflater.EndStream();
            if (_verifyChecksum)
            {
                // the Adler-32 trailer follows the compressed data
                _phase = InflatePhase.Trailer;
                _pendingCount = 4;
                _state = CompressionState.NeedsInput;
                // The leftover bytes are run through the trailer phase. If fewer than 4 arrive,
                // the state stays NeedsInput until more input completes the checksum.
                SetInput(_inputBuffer, _inputOffset + _inputCount - remaining, remaining, ReadOptions.None);
            }
            else
            {
                // Without verification, any trailer bytes are left unread and counted as leftover
                // input.
                _inputOffset = _inputOffset + _inputCount - remaining;
                _inputCount = remaining;
            }
        }

        return produced;
    }

    public int EndStream()
    {
        if (_state != CompressionState.Finished)
            throw new InvalidOperationException(StringLookup.GetString(36859));

        Reset();
        // _inputCount survives Reset, so the caller learns how many bytes followed the stream.
        return _inputCount;
    }

    internal static bool IsValidHeader(byte cmf, byte flg)
    {
        // The 16-bit header must be a multiple of 31. For example, 0x789C is 30876, which is 31
        // times 996.
        return (cmf << 8 | flg) % 31 == 0;
    }

    internal static bool IsDeflateMethod(byte cmf)
    {
        // The low four bits of CMF give the method, and 8 means Deflate.
        return (cmf & 15) == 8;
    }

    private enum InflatePhase
    {
        Header = 0,
        Body = 1,
        Trailer = 2,
    }
}
