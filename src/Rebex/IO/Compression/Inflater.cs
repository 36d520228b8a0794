/*
 * Inflates raw deflate or deflate64 data that arrives in chunks, and can stop in the middle of a
 * symbol or header and pick up again when more input arrives. The caller passes a compressed
 * buffer to SetInput and then calls Deflate repeatedly to pull out decompressed bytes. When State
 * reports NeedsInput, the caller supplies the next chunk; when it reports Finished, EndStream
 * returns the count of input bytes past the end and resets the inflater for a new stream. Deflate
 * walks the block-level stages in _blockStage and hands dynamic headers to
 * ReadDynamicHuffmanHeader and block bodies to InflateStored or InflateHuffman, which keep their
 * own progress in _decodeStage. All of them share a bit buffer that FetchByte fills a byte at a
 * time, least significant bit first. Decoded bytes also go into an OutputWindow so that later
 * matches can copy from them, and malformed data raises InvalidCompressedDataException.
 */
using System;

using Rebex;
using Rebex.IO.Compression;

/// <summary>
/// Decompresses raw deflate (or deflate64) data supplied in chunks.
/// </summary>
internal class Inflater : IBufferedStream, IStreamReader
{
    /// <summary>
    /// MASK[n] equals (1 &lt;&lt; n) - 1 for n from 0 to 16. It takes the low n extra bits from the
    /// bit buffer; 16 is the widest field used, by deflate64 length symbol 285.
    /// </summary>
    private static readonly int[] MASK = new int[]
    {
        0, 1, 3, 7, 15, 31, 63, 127, 255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535
    };

    // lookup tables for table based inflation
    private static readonly int[] LENBASE = new int[] {
        3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
        35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227};
    /// <summary>
    /// Extra-bit counts that pair with LENBASE at the same index (symbol - 257). For example,
    /// symbol 269 gives index 12, base 23 and 2 extra bits, so lengths 23 to 26. Symbol 285 lies
    /// outside these tables and is handled separately.
    /// </summary>
    private static readonly int[] LENEXT = new int[] {
        0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2,
        3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5};
    /// <summary>
    /// Base distance for each distance symbol, indexed by the symbol itself. Entries 30 and 31
    /// exceed 32768, and ReadDistance accepts them only in deflate64 mode.
    /// </summary>
    private static readonly int[] DISTBASE2 = new int[] {
        1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
        257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145,
        8193, 12289, 16385, 24577, 32769, 49153};
    /// <summary>
    /// Extra-bit counts for DISTBASE2. For example, symbol 10 has base 33 and 4 extra bits,
    /// covering distances 33 to 48. ReadDistance computes the same count as (symbol - 2) &gt;&gt;
    /// 1, while InflateFast reads it from this table.
    /// </summary>
    private static readonly int[] DISTEXT2 = new int[] {
        0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6,
        7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14};

    /// <summary>
    /// Progress inside a Huffman block's header or body, kept in _decodeStage so a call that runs
    /// out of input resumes at the same step. The first six values are used by
    /// ReadDynamicHuffmanHeader, the rest by InflateHuffman and InflateFast.
    /// </summary>
    private enum DecodeStage
    {
        /// <summary>
        /// Reading the 5-bit count of literal/length codes.
        /// </summary>
        ReadLiteralCount = 1,
        /// <summary>
        /// Reading the 5-bit count of distance codes.
        /// </summary>
        ReadDistanceCount = 2,
        /// <summary>
        /// Reading the 4-bit count of code-length code lengths.
        /// </summary>
        ReadCodeLengthCount = 3,
        /// <summary>
        /// Reading the 3-bit code-length code lengths in CodeLengthOrder sequence.
        /// </summary>
        ReadCodeLengths = 4,
        /// <summary>
        /// Decodes the next code-length symbol with _codeLengthTable and leaves it in _value.
        /// </summary>
        BuildTables = 5,
        /// <summary>
        /// Applies the symbol in _value through ReadCodeLength, then builds the literal and
        /// distance tables once every length is in.
        /// </summary>
        DecodeSymbols = 6,
        /// <summary>
        /// Decoding a literal, end-of-block or length symbol.
        /// </summary>
        DecodeLiteral = 9,
        /// <summary>
        /// Waiting for the extra bits of a match length.
        /// </summary>
        ReadLengthExtra = 10,
        /// <summary>
        /// Decoding a distance symbol.
        /// </summary>
        ReadDistanceCode = 11,
        /// <summary>
        /// Waiting for the extra bits of a match distance.
        /// </summary>
        ReadDistanceExtra = 12,
        /// <summary>
        /// A match is known, and _huffmanMatchLength bytes of it are still to be copied out.
        /// </summary>
        CopyPending = 13,
    }

    // compressed data buffer
    private byte[] _compressedData;

    // offset of first byte in the compressed buffer
    private int _compressedDataOffset;

    // number of bytes in the compressed data buffer
    private int _compressedDataLength;

    // bits taken from the compressed data but not consumed yet
    private int _bitBuffer;

    // number of valid bits in the bit buffer
    private int _bitCount;

    // whether current existing block is final
    private bool _lastBlock;

    // state of the inflater
    private CompressionState _state = CompressionState.NeedsInput;

    // current parsing state of the block
    private FileAccess2 _blockStage;

    // type of the current block
    private DeflateBlockType _blockType;

    // current index of the current block being inflated
    private int _currentBlockIndex = -1;

    // remaining bytes to read from the stored block
    private int _storedLen;

    // huffman tables of the current block
    private HuffmanTables _literalTable;
    /// <summary>
    /// Stored blocks leave both tables untouched; fixed blocks point them at the shared predefined
    /// tables.
    /// </summary>
    private HuffmanTables _distanceTable;

    // currently inflating stage
    private DecodeStage _decodeStage;

    // output window, used to resolve matches
    private OutputWindow _outputWindow;

    // whether deflate64 is used
    private bool _deflate64;

    // whether the settings may still be changed
    private bool _canConfigure;

    /// <summary>
    /// Never null, because the constructor falls back to ScopedLogWriter.Default.
    /// </summary>
    private readonly ILogSink _logWriter;

    // Number of literal table entries
    private int _huffmanCodeCount;
    // Number of distance codes
    private int _distanceCodeCount;
    // Number of code length codes
    private int _codeLengthCodeCount;
    // last value read from the dynamic block header
    private int _value;
    // current index of the code lengths being read
    private int _lengthCodeIndex;

    // huffman code lengths storage
    private int[] _huffmanCodeLengths;

    // table for decoding the code lengths
    private HuffmanTables _codeLengthTable;

    // length of the current match
    private int _huffmanMatchLength;
    // distance of the current match
    private int _huffmanDistance;
    // extra bits for the current code
    private int _extraBits;

    /// <summary>
    /// Plain deflate with the default log writer.
    /// </summary>
    public Inflater() : this(false, null)
    {
    }

    public Inflater(bool deflate64) : this(deflate64, null)
    {
    }

    public Inflater(bool deflate64, ILogSink logWriter)
    {
        // Settings stay changeable until SetInput runs, and again after EndStream.
        _canConfigure = true;
        _deflate64 = deflate64;
        _logWriter = logWriter ?? ScopedLogWriter.Default;
    }

    /// <summary>
    /// Gets or sets whether deflate64 is used. Can only be changed before input is set.
    /// </summary>
    public bool Deflate64
    {
        get
        {
            return _deflate64;
        }
        set
        {
            // After SetInput the output window size is fixed by the mode, so changes are refused
            // until EndStream sets the flag again.
            if (!_canConfigure)
                throw new InvalidOperationException(StringLookup.GetString(36788));
            _deflate64 = value;
        }
    }

    /// <summary>
    /// Gets whether the inflater is about to read the next block header.
    /// </summary>
    public bool IsFinished
    {
        get
        {
            // True before the first block, between blocks and after the last block, because
            // ReadFinalFlag is the stage for the next block header. On its own it does not show
            // that the final block has ended; State does.
            return _blockStage == FileAccess2.ReadFinalFlag;
        }
    }

    /// <summary>
    /// Gets the state of the inflater.
    /// </summary>
    public CompressionState State
    {
        get
        {
            return _state;
        }
    }

    /// <summary>
    /// Set input data to the inflater
    /// </summary>
    /// <param name="buffer">Compressed input data</param>
    /// <param name="index">Offset of first byte from <paramref name="buffer"/> to decompress</param>
    /// <param name="count">Number of bytes from <paramref name="buffer"/> to decompress</param>
    /// <param name="options">Read options</param>
    public void SetInput(byte[] buffer, int index, int count, ReadOptions options)
    {
        // Input can be set only after the previous buffer has been used up. The caller's array is
        // kept by reference, so it must stay unchanged until Deflate asks for more.
        if (_state != CompressionState.NeedsInput)
            throw new InvalidOperationException(StringLookup.GetString(36271));
        // No read options are supported.
        if (options != ReadOptions.None)
            throw new ArgumentException(StringLookup.GetString(34932), StringLookup.GetString(34829));
        if (buffer == null)
            throw new ArgumentNullException(StringLookup.GetString(29800), StringLookup.GetString(36452));
        if (index < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), index, StringLookup.GetString(36093));
        if (count < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
        if (index + count > buffer.Length)
            throw new ArgumentException(StringLookup.GetString(35990));

        // The window is created on the first input only, with argument 16 for deflate64 and 15
        // otherwise. It persists across SetInput calls so matches can reach back into earlier
        // chunks; EndStream drops it.
        if (_outputWindow == null)
            _outputWindow = new OutputWindow(_deflate64 ? 16 : 15, _logWriter);

        _compressedData = buffer;
        _compressedDataOffset = index;
        _compressedDataLength = count;
        // HasOutput is the state Deflate requires, and Deflate moves it to Running.
        _state = CompressionState.HasOutput;
        _canConfigure = false;
    }

    /// <summary>
    /// Inflate some data from current input.
    /// Inflate does not inflate more than <paramref name="count"/> bytes.
    /// </summary>
    /// <param name="buffer">Buffer where inflated data will be written</param>
    /// <param name="index">Offset in <paramref name="buffer"/> where to write inflated data</param>
    /// <param name="count">Number of bytes to store into <paramref name="buffer"/></param>
    /// <returns>Number of inflated bytes</returns>
    public int Deflate(byte[] buffer, int index, int count)
    {
        // Deflate may run only after SetInput, or after an earlier call that stopped because the
        // output buffer filled.
        if (_state != CompressionState.HasOutput)
            throw new InvalidOperationException(StringLookup.GetString(36359));
        if (buffer == null)
            throw new ArgumentNullException(StringLookup.GetString(9072), StringLookup.GetString(36603));
        if (index < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), index, StringLookup.GetString(36093));
        if (count < 0)
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
        if (index + count > buffer.Length)
            throw new ArgumentException(StringLookup.GetString(35990));

        // A zero-length request returns at once and leaves the state HasOutput.
        if (count == 0)
            return 0;

        // Kept so the result is how many bytes the stages wrote, since they decrement count
        // through ref.
        int requested = count;
        // Each stage either keeps Running to continue the loop or sets NeedsInput, HasOutput or
        // Finished to stop it.
        _state = CompressionState.Running;

        while (_state == CompressionState.Running)
        {
            // try to make sure that there are at least 2 bytes in the bit buffer (16 bits)
            while (_compressedDataLength > 0 && _bitCount < 16)
                FetchByte();

            int bits;
            // Each case consumes what the bit buffer allows, then either advances _blockStage or
            // leaves it unchanged so the step is retried after more input.
            switch (_blockStage)
            {
                case FileAccess2.ReadFinalFlag:
                    // The first bit of every block header is the final-block flag.
                    bits = ReadBits(1);
                    if (bits < 0)
                        break;

                    _lastBlock = bits == 1;
                    // The index starts at -1, so the first block is 0; it only labels log and
                    // error messages.
                    _currentBlockIndex++;
                    _blockStage = FileAccess2.ReadBlockType;
                    _logWriter.LogFormat(LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36480), new object[] { _currentBlockIndex, _lastBlock });
                    break;

                case FileAccess2.ReadBlockType:
                    // Two-bit block type. With fewer than two bits, ReadBits returns -1 and has
                    // already set NeedsInput; the default case leaves the stage at ReadBlockType.
                    bits = ReadBits(2);
                    switch (bits)
                    {
                        case 0: // Stored block
                            _blockType = DeflateBlockType.Stored;
                            _blockStage = FileAccess2.ReadStoredLength;
                            // Stored data starts on a byte boundary, and the buffer holds whole
                            // fetched bytes minus consumed bits, so dropping _bitCount % 8 bits
                            // aligns it. For example, 16 bits fetched minus 3 header bits leaves
                            // 13; skipping 5 leaves one whole byte.
                            int skip = _bitCount % 8;
                            _bitBuffer >>= skip;
                            _bitCount -= skip;
                            _logWriter.LogFormat(LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36702), new object[] { _currentBlockIndex });
                            break;
                        case 1: // Static block
                            _blockType = DeflateBlockType.Fixed;
                            _decodeStage = DecodeStage.DecodeLiteral;
                            // Fixed blocks use the shared predefined tables, so decoding starts
                            // directly at the first literal.
                            _literalTable = HuffmanTables.FixedLiterals;
                            _distanceTable = HuffmanTables.FixedDistances;
                            _blockStage = FileAccess2.ReadBlockData;
                            _logWriter.LogFormat(LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36731), new object[] { _currentBlockIndex });
                            break;
                        case 2: // Dynamic block
                            _blockType = DeflateBlockType.Dynamic;
                            _decodeStage = DecodeStage.ReadLiteralCount;
                            _blockStage = FileAccess2.ReadDynamicHeader;
                            _logWriter.LogFormat(LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36628), new object[] { _currentBlockIndex });
                            break;
                        case 3:
                            // Block type 3 is reserved and always rejected.
                            throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(34824), new object[] { _currentBlockIndex }));
                        default:
                            break;
                    }
                    break;

                case FileAccess2.ReadStoredLength:
                    // LEN, the 16-bit count of stored bytes.
                    bits = ReadBits(16);
                    if (bits < 0)
                        break;

                    _storedLen = bits;
                    _blockStage = FileAccess2.ReadStoredLengthComplement;
                    break;

                case FileAccess2.ReadStoredLengthComplement:
                    bits = ReadBits(16);
                    if (bits < 0)
                        break;

                    // NLEN must be the one's complement of LEN. For example, LEN 5 requires NLEN
                    // 0xFFFA, because ~0xFFFA & 0xFFFF is 5.
                    if (_storedLen != (~bits & 0xFFFF))
                        throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35035), new object[] { _currentBlockIndex }));

                    _blockStage = FileAccess2.ReadBlockData;
                    // Copying starts in the same pass rather than on the next loop turn.
                    InflateBlockData(buffer, ref index, ref count);
                    break;

                case FileAccess2.ReadDynamicHeader:
                    // Reads as much of the header as the input allows. When the header is complete
                    // it switches _blockStage to ReadBlockData and leaves _state Running.
                    ReadDynamicHuffmanHeader();
                    break;

                case FileAccess2.ReadBlockData:
                    InflateBlockData(buffer, ref index, ref count);
                    break;

                default:
                    throw new InvalidOperationException(StringLookup.GetString(36815));
            }
        }

        // return number of bytes inflated
        return requested - count;
    }

    /// <summary>
    /// Ends the inflated stream and resets the inflater.
    /// </summary>
    /// <returns>Number of input bytes that were not consumed</returns>
    public int EndStream()
    {
        if (_state != CompressionState.Finished)
            throw new InvalidOperationException(StringLookup.GetString(36859));
        // After the final block, FinishStream aligned the buffer to a byte boundary, so only whole
        // bytes can remain.
        if ((_bitCount & 7) != 0)
            throw new InvalidOperationException(StringLookup.GetString(35052));

        // whole bytes left in the bit buffer were not consumed
        _compressedDataLength = _compressedDataLength + (_bitCount >> 3);

        // Releases the caller's buffer and the window. The next SetInput creates a fresh window,
        // possibly in the other mode.
        _compressedData = null;
        _outputWindow = null;
        _bitCount = 0;
        _bitBuffer = 0;
        _currentBlockIndex = -1;
        _state = CompressionState.NeedsInput;
        _canConfigure = true;

        // For example, 3 bytes left in the input plus 16 bits still in the bit buffer give 5 bytes
        // following the compressed stream.
        return _compressedDataLength;
    }

    // moves one byte of compressed data into the bit buffer
    private void FetchByte()
    {
        // New bytes go above the bits already held, so bits are consumed least significant first.
        // The caller must make sure input remains. The refill loops stop at 24 bits, so at most 31
        // bits are held in the int.
        _bitBuffer |= _compressedData[_compressedDataOffset] << _bitCount;
        _compressedDataOffset++;
        _compressedDataLength--;
        _bitCount += 8;
    }

    // reads bits from the bit buffer, returns -1 when more input is needed
    private int ReadBits(int count)
    {
        // Nothing is consumed on failure, so the same read can be retried after more input.
        // Setting NeedsInput here is what stops the callers' loops.
        if (_bitCount < count)
        {
            _state = CompressionState.NeedsInput;
            return -1;
        }

        // Takes the low count bits. For example, buffer 0b1011 with count 2 yields 3 and leaves
        // 0b10.
        int value = _bitBuffer & ((1 << count) - 1);
        _bitBuffer >>= count;
        _bitCount -= count;
        return value;
    }

    // skips to the byte boundary and marks the stream as finished
    private void FinishStream()
    {
        // Drops the padding after the final block so that only whole bytes remain, which EndStream
        // reports as unconsumed input.
        int skip = _bitCount & 7;
        _bitBuffer >>= skip;
        _bitCount -= skip;
        _state = CompressionState.Finished;
    }

    private void InflateBlockData(byte[] buffer, ref int index, ref int count)
    {
        // Shared by the stored-length path and the ReadBlockData stage, so a block body resumes
        // here on later calls.
        switch (_blockType)
        {
            case DeflateBlockType.Stored:
                InflateStored(buffer, ref index, ref count);
                break;
            case DeflateBlockType.Fixed:
            case DeflateBlockType.Dynamic:
                InflateHuffman(buffer, ref index, ref count);
                break;
            default:
                throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(34824), new object[] { _currentBlockIndex }));
        }
    }

    // copies data of a stored block
    private void InflateStored(byte[] buffer, ref int index, ref int count)
    {
        // first use the bytes that are already in the bit buffer
        while (_bitCount > 0 && _storedLen > 0 && count > 0)
        {
            // After alignment, the bit buffer holds only whole bytes of stored data that Deflate's
            // refill fetched ahead. They are emitted first, low byte first, to keep their order.
            byte value = (byte)_bitBuffer;
            _outputWindow.WriteByte(value);
            buffer[index] = value;
            index++;
            count--;
            _storedLen--;
            _bitBuffer >>= 8;
            _bitCount -= 8;

            // Checks that the bit buffer really held whole bytes.
            if (_bitCount < 0)
                throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(34960), new object[] { _currentBlockIndex }));
        }

        // The bulk copy is limited by what the block still holds, the unread input and the room
        // left for output. For example, 100 stored bytes left, 40 input bytes and room for 64 copy
        // 40.
        int length = Math.Min(_storedLen, Math.Min(_compressedDataLength, count));
        if (length > 0)
        {
            // Stored bytes also go into the window, so later Huffman blocks can refer back to
            // them.
            _outputWindow.PrimeDictionary(_compressedData, _compressedDataOffset, length);
            Array.Copy(_compressedData, _compressedDataOffset, buffer, index, length);
            index += length;
            count -= length;
            _compressedDataOffset += length;
            _compressedDataLength -= length;
            _storedLen -= length;
        }

        // When the block is done, the next pass reads a new header unless this was the final
        // block.
        if (_storedLen == 0)
        {
            _blockStage = FileAccess2.ReadFinalFlag;
            if (_lastBlock)
            {
                _state = CompressionState.Finished;
                return;
            }
        }

        // Out of input, either inside the block or before the next header.
        if (_compressedDataLength == 0)
        {
            _state = CompressionState.NeedsInput;
            return;
        }

        // Output is full. Otherwise the state stays Running and Deflate's loop moves on to the
        // next header.
        if (count == 0)
            _state = CompressionState.HasOutput;
    }

    // read the header of a dynamic huffman block
    private void ReadDynamicHuffmanHeader()
    {
        // Runs until the header is complete (returning with Running) or a read fails and sets
        // NeedsInput. Each step stores its progress in _decodeStage and fields so the next call
        // resumes there.
        while (_state == CompressionState.Running)
        {
            // Refills to 24 bits before each step when input allows.
            while (_compressedDataLength > 0 && _bitCount < 24)
                FetchByte();

            switch (_decodeStage)
            {
                case DecodeStage.ReadLiteralCount:
                    _value = ReadBits(5);
                    if (_value < 0)
                        break;

                    // HLIT plus 257. For example, 29 gives 286, the largest count accepted.
                    _huffmanCodeCount = _value + 257;
                    if (_huffmanCodeCount > 286)
                        throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(34977), new object[] { _currentBlockIndex }));

                    _decodeStage = DecodeStage.ReadDistanceCount;
                    break;

                case DecodeStage.ReadDistanceCount:
                    _value = ReadBits(5);
                    if (_value < 0)
                        break;

                    // HDIST plus one, allowing up to 30 codes, or 32 in deflate64 mode.
                    _distanceCodeCount = _value + 1;
                    if (_distanceCodeCount > (_deflate64 ? 32 : 30))
                        throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35103), new object[] { _currentBlockIndex }));

                    _decodeStage = DecodeStage.ReadCodeLengthCount;
                    break;

                case DecodeStage.ReadCodeLengthCount:
                    // code-length coding
                    _value = ReadBits(4);
                    if (_value < 0)
                        break;

                    // HCLEN plus four, so from 4 up to 19.
                    _codeLengthCodeCount = _value + 4;
                    if (_codeLengthCodeCount > HuffmanTables.CodeLengthOrder.Length)
                        throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35107), new object[] { _currentBlockIndex }));

                    // The length array is allocated once and reused by later dynamic blocks. On
                    // reuse, only the slots the code-length table is built from are cleared, so
                    // code lengths not sent in this header count as zero.
                    if (_huffmanCodeLengths == null)
                    {
                        // alocate memory
                        _huffmanCodeLengths = new int[318];
                    }
                    else
                    {
                        // clear
                        Array.Clear(_huffmanCodeLengths, 0, HuffmanTables.CodeLengthOrder.Length);
                    }

                    _lengthCodeIndex = 0;
                    _decodeStage = DecodeStage.ReadCodeLengths;
                    break;

                case DecodeStage.ReadCodeLengths:
                    _value = ReadBits(3);
                    if (_value < 0)
                        break;

                    // These lengths arrive in CodeLengthOrder sequence, not in symbol order.
                    _huffmanCodeLengths[HuffmanTables.CodeLengthOrder[_lengthCodeIndex++]] = _value;
                    if (_lengthCodeIndex < _codeLengthCodeCount)
                        break;

                    if (_lengthCodeIndex > _codeLengthCodeCount)
                        throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35299), new object[] { _currentBlockIndex }));

                    // The table is built from all CodeLengthOrder.Length entries, including the
                    // zeroed ones. From here on, _lengthCodeIndex counts positions in the combined
                    // literal and distance length list.
                    _codeLengthTable = new HuffmanTables(_huffmanCodeLengths, HuffmanTables.CodeLengthOrder.Length);
                    _lengthCodeIndex = 0;
                    _decodeStage = DecodeStage.BuildTables;
                    break;

                case DecodeStage.BuildTables:
                    // A negative result means not enough bits; the stage stays unchanged and is
                    // retried after more input.
                    _value = _codeLengthTable.Decode(ref _bitBuffer, ref _bitCount);
                    if (_value >= 0)
                    {
                        _decodeStage = DecodeStage.DecodeSymbols;
                        break;
                    }

                    _state = CompressionState.NeedsInput;
                    break;

                case DecodeStage.DecodeSymbols:
                    // _value still holds the symbol. If the repeat bits are missing,
                    // ReadCodeLength returns false with NeedsInput set, and the same symbol is
                    // applied again on resume.
                    if (!ReadCodeLength(_value))
                        break;

                    // Literal and distance lengths form one list, so a repeat may run across the
                    // boundary between them. For example, HLIT 257 and HDIST 1 end the list at
                    // index 258.
                    if (_lengthCodeIndex >= _huffmanCodeCount + _distanceCodeCount)
                    {
                        if (_lengthCodeIndex > _huffmanCodeCount + _distanceCodeCount)
                            throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35246), new object[] { _currentBlockIndex }));

                        // The list is split: the first _huffmanCodeCount entries are for literals
                        // and lengths, the next _distanceCodeCount are for distances.
                        _literalTable = new HuffmanTables(_huffmanCodeLengths, 0, _huffmanCodeCount);
                        _distanceTable = new HuffmanTables(_huffmanCodeLengths, _huffmanCodeCount, _distanceCodeCount);
                        _decodeStage = DecodeStage.DecodeLiteral;
                        _blockStage = FileAccess2.ReadBlockData;
                        // Returns with _state still Running, so Deflate's loop goes straight on to
                        // the block data.
                        return;
                    }

                    _decodeStage = DecodeStage.BuildTables;
                    break;

                default:
                    throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(35358), new object[] { _decodeStage, _currentBlockIndex }));
            }
        }
    }

    // stores a decoded code length, returns false when more input is needed
    private bool ReadCodeLength(int symbol)
    {
        // Symbols 0 to 15 are literal code lengths.
        if (symbol < 16)
        {
            _huffmanCodeLengths[_lengthCodeIndex++] = symbol;
            return true;
        }

        int repeat;
        switch (symbol)
        {
            // Symbol 16 repeats the previous length 3 to 6 times, from 2 extra bits, so it needs
            // an earlier entry.
            case 16:
                repeat = ReadBits(2);
                if (repeat < 0)
                    return false;

                repeat += 3;
                if (_lengthCodeIndex == 0)
                    throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35373), new object[] { _currentBlockIndex }));
                if (_lengthCodeIndex + repeat > _huffmanCodeLengths.Length)
                    throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35566), new object[] { _currentBlockIndex }));

                int previous = _huffmanCodeLengths[_lengthCodeIndex - 1];
                for (int i = 0; i < repeat; i++)
                    _huffmanCodeLengths[_lengthCodeIndex++] = previous;
                return true;

            // Symbol 17 writes 3 to 10 zeros, from 3 extra bits.
            case 17:
                repeat = ReadBits(3);
                if (repeat < 0)
                    return false;

                repeat += 3;
                if (_lengthCodeIndex + repeat > _huffmanCodeLengths.Length)
                    throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35566), new object[] { _currentBlockIndex }));

                Array.Clear(_huffmanCodeLengths, _lengthCodeIndex, repeat);
                _lengthCodeIndex += repeat;
                return true;

            // Symbol 18 writes 11 to 138 zeros, from 7 extra bits. For example, extra value 127
            // gives 138.
            case 18:
                repeat = ReadBits(7);
                if (repeat < 0)
                    return false;

                repeat += 11;
                if (_lengthCodeIndex + repeat > _huffmanCodeLengths.Length)
                    throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35566), new object[] { _currentBlockIndex }));

                Array.Clear(_huffmanCodeLengths, _lengthCodeIndex, repeat);
                _lengthCodeIndex += repeat;
                return true;

            default:
                throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(35497), new object[] { _decodeStage, _currentBlockIndex }));
        }
    }

    // decodes one symbol when there is enough input for it
    private int ReadSymbolFast(HuffmanTables table)
    {
        // Fetches without checking the input count. Callers enter only when enough compressed
        // bytes remain for a symbol.
        while (_bitCount < 15)
            FetchByte();

        // Primary lookup on the low bits. A positive length means the whole code fits in the
        // primary table.
        int index = _bitBuffer & table.Mask;
        int length = table.Lengths[index];
        int symbol;
        if (length > 0)
        {
            symbol = table.Symbols[index];
        }
        else
        {
            if (table.SubLengths == null || table.SubLengths[index] == null)
                throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35605), new object[] { _bitBuffer & 32767 }));

            // A zero length marks a longer code: the bits at SubShift and above index a sub-table
            // for this entry. A missing sub-table or a zero sub-length is an invalid code.
            int subIndex = (_bitBuffer >> table.SubShift) & table.SubMask;
            length = table.SubLengths[index][subIndex];
            symbol = table.SubSymbols[index][subIndex];
            if (length == 0)
                throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35605), new object[] { _bitBuffer & 32767 }));
        }

        // Only the code's own bits are consumed.
        _bitBuffer >>= length;
        _bitCount -= length;
        return symbol;
    }

    // inflates into the output window while plenty of input is available,
    // returns true when the end of the block was reached
    private bool InflateFast(ref int remaining)
    {
        // Writes straight into the window at Position. remaining is the room the caller reserved
        // before the window's end, so no wrap check is needed per byte. The loop continues while
        // at least 8 unread input bytes remain and room is left.
        do
        {
            int symbol = ReadSymbolFast(_literalTable);

            if (symbol < 256)
            {
                _outputWindow.Window[_outputWindow.Position++] = (byte)symbol;
                remaining--;
                continue;
            }

            if (symbol == 256)
            {
                // End-of-block symbol. A final block also aligns the buffer and sets Finished.
                _blockStage = FileAccess2.ReadFinalFlag;
                if (_lastBlock)
                    FinishStream();
                return true;
            }

            // Length symbol 285 means 258 in plain deflate, but in deflate64 it means base 3 plus
            // 16 extra bits.
            if (symbol == 285)
            {
                if (_deflate64)
                {
                    _huffmanMatchLength = 3;
                    _extraBits = 16;
                }
                else
                {
                    _huffmanMatchLength = 258;
                    _extraBits = 0;
                }
            }
            else
            {
                // For example, symbol 266 gives index 9, base 13 and 1 extra bit, so length 13 or
                // 14.
                symbol -= 257;
                if (symbol >= LENBASE.Length)
                    throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35625), new object[] { symbol, _currentBlockIndex }));

                _huffmanMatchLength = LENBASE[symbol];
                _extraBits = LENEXT[symbol];
            }

            if (_extraBits > 0)
            {
                while (_bitCount < _extraBits)
                    FetchByte();

                _huffmanMatchLength += _bitBuffer & MASK[_extraBits];
                _bitBuffer >>= _extraBits;
                _bitCount -= _extraBits;
            }

            symbol = ReadSymbolFast(_distanceTable);

            // Distance symbols 0 to 3 carry no extra bits and mean distances 1 to 4.
            if (symbol < 4)
            {
                _huffmanDistance = symbol + 1;
            }
            else
            {
                _huffmanDistance = DISTBASE2[symbol];
                _extraBits = DISTEXT2[symbol];
                while (_bitCount < _extraBits)
                    FetchByte();

                _huffmanDistance += _bitBuffer & MASK[_extraBits];
                _bitBuffer >>= _extraBits;
                _bitCount -= _extraBits;
            }

            // A match may not reach further back than the window holds.
            if (_huffmanDistance > _outputWindow.WindowSize)
            {
                _logWriter.LogFormat(LogLevel.Error, StringLookup.GetString(36509), StringLookup.GetString(35732), new object[] { _huffmanDistance, _deflate64, symbol, DISTBASE2[symbol], DISTEXT2[symbol], MASK[_extraBits] });
                throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(37960), new object[] { _huffmanDistance, _currentBlockIndex }));
            }

            // The whole match fits in the reserved room.
            if (_huffmanMatchLength < remaining)
            {
                _outputWindow.AppendMatch(_huffmanDistance, _huffmanMatchLength);
                remaining -= _huffmanMatchLength;
                continue;
            }

            // If the match is longer than the room, only the room is filled now. The rest stays in
            // _huffmanMatchLength under CopyPending for InflateHuffman; an exact fit leaves
            // nothing over.
            if (_huffmanMatchLength > remaining)
            {
                _decodeStage = DecodeStage.CopyPending;
                _huffmanMatchLength -= remaining;
            }

            _outputWindow.AppendMatch(_huffmanDistance, remaining);
            remaining = 0;
            return false;
        }
        while (_compressedDataLength >= 8 && remaining > 0);

        return false;
    }

    // inflates data of a static or dynamic huffman block
    private void InflateHuffman(byte[] buffer, ref int index, ref int count)
    {
        int symbol;
        while (true)
        {
            // Refills up to 24 bits when input allows.
            while (_bitCount < 24 && _compressedDataLength > 0)
                FetchByte();

            switch (_decodeStage)
            {
                case DecodeStage.DecodeLiteral:
                    // With five or more unread input bytes, the fast path decodes in bulk. Below
                    // that, each step uses table Decode calls that can stop and resume.
                    if (_compressedDataLength >= 5)
                    {
                        // Wraps the window when it is full, so the chunk reserved below is at
                        // least one byte.
                        if (_outputWindow.Position == _outputWindow.WindowSize)
                            _outputWindow.Position = 0;

                        // The reserved room is the smaller of the caller's remaining space and the
                        // window space before its end. For example, window size 100, position 90
                        // and count 50 give a chunk of 10.
                        int chunk = Math.Min(count, _outputWindow.WindowSize - _outputWindow.Position);
                        int remaining = chunk;
                        bool blockEnd = InflateFast(ref remaining);
                        int produced = chunk - remaining;
                        // The bytes InflateFast wrote into the window are copied out to the
                        // caller.
                        _outputWindow.CopyOut(buffer, index, produced);
                        index += produced;
                        count -= produced;

                        // End of block: returns with Running so Deflate reads the next header,
                        // unless FinishStream set Finished.
                        if (blockEnd)
                            return;
                        // Room is left because the window end was reached or the fast path stopped
                        // for lack of input. Looping again takes the fast or slow path, or
                        // finishes a CopyPending match.
                        if (count != 0)
                            continue;

                        _state = CompressionState.HasOutput;
                        return;
                    }

                    // Slow path. A negative symbol means the code is incomplete: the stage stays
                    // unchanged and reruns after more input.
                    symbol = _literalTable.Decode(ref _bitBuffer, ref _bitCount);
                    if (symbol < 0)
                    {
                        _state = CompressionState.NeedsInput;
                        return;
                    }

                    if (symbol < 256)
                    {
                        if (_outputWindow.Position == _outputWindow.WindowSize)
                            _outputWindow.Position = 0;

                        // Each literal goes both into the window, for later matches, and directly
                        // into the caller's buffer.
                        _outputWindow.Window[_outputWindow.Position++] = (byte)symbol;
                        buffer[index] = (byte)symbol;
                        index++;
                        count--;

                        if (count != 0)
                            continue;

                        _state = CompressionState.HasOutput;
                        return;
                    }

                    if (symbol == 256)
                    {
                        _blockStage = FileAccess2.ReadFinalFlag;
                        if (_lastBlock)
                            FinishStream();
                        return;
                    }

                    // ReadLength sets the base length and chooses whether extra bits follow.
                    ReadLength(symbol);
                    continue;

                case DecodeStage.ReadLengthExtra:
                    // Up to 16 extra bits (deflate64 symbol 285). If they are missing, the stage
                    // stays for a retry.
                    if (_bitCount < _extraBits)
                    {
                        _state = CompressionState.NeedsInput;
                        return;
                    }

                    _huffmanMatchLength += _bitBuffer & MASK[_extraBits];
                    _bitBuffer >>= _extraBits;
                    _bitCount -= _extraBits;
                    _decodeStage = DecodeStage.ReadDistanceCode;
                    continue;

                case DecodeStage.ReadDistanceCode:
                    symbol = _distanceTable.Decode(ref _bitBuffer, ref _bitCount);
                    if (symbol < 0)
                    {
                        _state = CompressionState.NeedsInput;
                        return;
                    }

                    // ReadDistance sets the distance and moves either to ReadDistanceExtra or
                    // straight to CopyPending.
                    ReadDistance(symbol);
                    continue;

                case DecodeStage.ReadDistanceExtra:
                    if (_bitCount < _extraBits)
                    {
                        _state = CompressionState.NeedsInput;
                        return;
                    }

                    _huffmanDistance += _bitBuffer & MASK[_extraBits];
                    _bitBuffer >>= _extraBits;
                    _bitCount -= _extraBits;
                    _decodeStage = DecodeStage.CopyPending;
                    // Leaves the switch to copy the match.
                    break;

                case DecodeStage.CopyPending:
                    // Resumes a match whose copy was cut short by a full output buffer.
                    break;

                default:
                    throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(35358), new object[] { _decodeStage, _currentBlockIndex }));
            }

            // A match that fills or overflows the rest of the output is handled after the loop.
            if (_huffmanMatchLength >= count)
                break;

            // Copies the whole match from the window into the caller's buffer, then decoding
            // resumes with literals.
            _outputWindow.CopyMatchTo(_huffmanDistance, _huffmanMatchLength, buffer, index);
            index += _huffmanMatchLength;
            count -= _huffmanMatchLength;
            _decodeStage = DecodeStage.DecodeLiteral;
        }

        // For example, 10 pending with count 4 copies 4 and keeps 6 under CopyPending; 4 pending
        // with count 4 copies 4 and returns to literals.
        if (_huffmanMatchLength == count)
            _decodeStage = DecodeStage.DecodeLiteral;
        else
            _huffmanMatchLength -= count;

        _outputWindow.CopyMatchTo(_huffmanDistance, count, buffer, index);
        index += count;
        count = 0;
        // The output is full.
        _state = CompressionState.HasOutput;
    }

    // prepares the match length for a length symbol
    private void ReadLength(int symbol)
    {
        // Symbols 257 to 264 are lengths 3 to 10 with no extra bits. For example, 260 gives 6.
        if (symbol < 265)
        {
            _huffmanMatchLength = symbol - 254;
            _decodeStage = DecodeStage.ReadDistanceCode;
            return;
        }

        if (symbol < 285)
        {
            // For example, symbol 273 gives base LENBASE[16] = 35 and extra bits (273 - 261) >> 2
            // = 3, so lengths 35 to 42.
            _huffmanMatchLength = LENBASE[symbol - 257];
            _extraBits = (symbol - 261) >> 2;
            _decodeStage = DecodeStage.ReadLengthExtra;
            return;
        }

        if (symbol != 285)
            throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35625), new object[] { symbol, _currentBlockIndex }));

        // In deflate64, symbol 285 is base 3 plus 16 extra bits.
        if (_deflate64)
        {
            _huffmanMatchLength = 3;
            _extraBits = 16;
            _decodeStage = DecodeStage.ReadLengthExtra;
            return;
        }

        // In plain deflate, symbol 285 is 258 with no extra bits.
        _huffmanMatchLength = 258;
        _decodeStage = DecodeStage.ReadDistanceCode;
    }

    // prepares the match distance for a distance symbol
    private void ReadDistance(int symbol)
    {
        // Distances 1 to 4, with no extra bits.
        if (symbol < 4)
        {
            _huffmanDistance = symbol + 1;
            _decodeStage = DecodeStage.CopyPending;
            return;
        }

        // Symbols 30 and 31 are allowed only in deflate64 mode.
        if (symbol < 30 || (_deflate64 && symbol < 32))
        {
            // For example, symbol 7 gives base 13 and (7 - 2) >> 1 = 2 extra bits, so distances 13
            // to 16.
            _huffmanDistance = DISTBASE2[symbol];
            // Identify number of extra bits which we need to read to obtain distance
            _extraBits = (symbol - 2) >> 1;
            _decodeStage = DecodeStage.ReadDistanceExtra;
            return;
        }

        throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(37960), new object[] { symbol, _currentBlockIndex }));
    }
}

namespace Rebex.IO.Compression
{
    /// <summary>
    /// The exception that is thrown when the data cannot be uncompressed due to errors in the compressed data.
    /// </summary>
    [Serializable()]
    internal class InvalidCompressedDataException : Exception
    {
        /// <devdoc>
        ///    <para>
        ///       Initializes a new instance of the <see cref='InvalidCompressedDataException'/> class with no message string.
        ///    </para>
        /// </devdoc>
        protected InvalidCompressedDataException() : base()
        {
        }

        /// <devdoc>
        ///    <para>
        ///       Initializes a new instance of the <see cref='InvalidCompressedDataException'/>
        ///       class with a specified error message.</para>
        /// </devdoc>
        internal InvalidCompressedDataException(string message) : base(message)
        {
        }

        /// <summary>
        /// Serialization constructor, used when a serialized instance of this exception is read
        /// back.
        /// </summary>
        protected InvalidCompressedDataException(System.Runtime.Serialization.SerializationInfo info,
           System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
