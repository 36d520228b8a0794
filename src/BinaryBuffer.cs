/// <summary>
/// Holds a growable byte segment with one cursor that both reads and writes binary values, mostly
/// big-endian, as well as length-prefixed blocks, strings and zero-terminated strings. The position
/// field is the cursor for every read and write, and length marks how many bytes are valid: writes
/// raise length only when they pass it, while reads throw once they would pass it. Each write calls
/// EnsureSpace first, which may replace the segment with a larger array rounded up to 4096 bytes,
/// and then calls UpdateLength. Fixed-size reads copy through ReadBytes into a shared 8-byte
/// scratch array and reverse it on little-endian hosts before BitConverter converts it.
/// </summary>
internal class BinaryBuffer : IStreamBuffer, System.IDisposable
{
    /// <summary>
    /// Upper bound on the length prefixes accepted by SkipBlock, ReadBlock and ReadBlockStringCore
    /// (1048576 bytes, 1 MiB).
    /// </summary>
    public const int MaxArrayLength = 1048576;
    private const string NotContiguousMessage = "Buffer is not available. Source view (ArrayView<byte>) is not contiguous memory. Consider using GetBufferView() method.";
    private const string NotAtZeroOffsetMessage = "Buffer is not available. Source view (ArrayView<byte>) does not start on offset 0. Consider using GetBufferView() method.";

    private System.Text.Encoding encoding;
    private Segment<byte> buffer;
    private int position;
    private int length;

    /// <summary>
    /// Starts with 4096 bytes of storage. The segment constructor sets length to the full 4096, so
    /// it is reset here to make the buffer empty and ready for writing.
    /// </summary>
    public BinaryBuffer()
        : this(ArrayExtensions.AsSlice(new byte[4096]))
    {
        this.length = 0;
    }

    /// <summary>
    /// Length is taken from the whole array and position is 0, so the data is ready to read from
    /// the start.
    /// </summary>
    public BinaryBuffer(byte[] data)
        : this(ArrayExtensions.AsSlice<byte>(data))
    {
    }

    public BinaryBuffer(byte[] data, int count)
        : this(ArrayExtensions.SliceRange<byte>(data, 0, count))
    {
    }

    /// <summary>
    /// Reused by every fixed-size read, so its contents are only meaningful until the next read.
    /// </summary>
    private readonly byte[] scratch = new byte[8];

    public BinaryBuffer(Segment<byte> segment)
    {
        this.encoding = System.Text.Encoding.UTF8;
        this.position = 0;
        // A segment passed in counts as fully filled: all Count bytes are readable.
        this.length = segment.Count;
        this.buffer = segment;
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Decoder for the string methods. It defaults to UTF-8, and null is rejected so later GetBytes
    /// and GetString calls always have an encoding.
    /// </summary>
    public System.Text.Encoding Encoding
    {
        get { return this.encoding; }
        set
        {
            if (value == null)
                throw new System.ArgumentNullException(StringLookup.GetString(26928));
            this.encoding = value;
        }
    }

    /// <summary>
    /// Copies only the first Length bytes, not the spare capacity after them.
    /// </summary>
    public byte[] ToArray()
    {
        byte[] result = new byte[this.length];

        this.buffer.Slice(0, this.length).CopyTo(result);

        return result;
    }

    /// <summary>
    /// Shifts the bytes after the first count down to offset 0 and moves the cursor back by the
    /// same amount. For example, with length 100, position 30 and TrimStart(20), the result is
    /// length 80 and position 10. A position inside the trimmed part is clamped to 0.
    /// </summary>
    public void TrimStart(int count)
    {
        int newLength = this.length - count;

        Segment<byte> rest = this.buffer.Slice(count);
        rest.CopyTo(this.buffer);
        this.length = newLength;

        this.position -= count;
        if (this.position < 0)
            this.position = 0;
    }

    /// <summary>
    /// Keeps the storage and its bytes and only resets the counters, so later writes overwrite the
    /// old data.
    /// </summary>
    public void Clear()
    {
        this.length = 0;
        this.position = 0;
    }

    public int Length
    {
        get { return this.length; }
        set
        {
            int newLength = value;

            // Growing past capacity asks EnsureSpace for value minus position, which
            // EnsureCapacity adds back to position. The capacity request is therefore exactly
            // value.
            if (newLength > this.buffer.Count)
            {
                int needed = value - this.position;
                this.EnsureSpace(needed);
            }

            this.length = value;

            // Shrinking below the cursor pulls the cursor back so that position never exceeds
            // length.
            if (this.position > this.length)
                this.position = this.length;

        }
    }

    public int Position2
    {
        get { return this.position; }
        // Moving the cursor past the end extends length to the new position, so a writer can seek
        // forward.
        set
        {
            this.position = value;

            if (this.position > this.length)
                this.length = this.position;
        }
    }

    public int Capacity2
    {
        get { return this.buffer.Count; }
    }

    /// <summary>
    /// The raw array is returned only when its indices line up with buffer positions, which
    /// requires contiguous storage starting at offset 0. The array can be longer than Length.
    /// </summary>
    public byte[] GetBuffer()
    {
        if (!this.buffer.IsContiguous)
            throw new ItemStateException(StringLookup.GetString(39129));

        if (this.buffer.Offset != 0)
            throw new ItemStateException(StringLookup.GetString(39073));

        return this.buffer.Array;
    }

    /// <summary>
    /// The index is relative to the read cursor and does not advance it. No check against Length is
    /// made here.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("Item")]
    public byte this[int index]
    {
        get { return this.buffer[this.position + index]; }
    }

    public void Advance(int count)
    {
        int newPosition = this.position + count;

        while (newPosition > this.length)
            throw new ItemStateException(StringLookup.GetString(55369));

        this.position = newPosition;
    }

    /// <summary>
    /// Reads the same 4-byte big-endian length prefix that WriteBlock writes, checks it against
    /// MaxArrayLength and moves past that many bytes without copying them.
    /// </summary>
    public void SkipBlock()
    {
        int count = ReadInt32BigEndian();

        while (count < 0 || count > MaxArrayLength)
            throw new ItemStateException(StringLookup.GetString(39207));

        Advance(count);
    }

    public byte ReadByte()
    {
        while (position >= length)
            throw new ItemStateException(StringLookup.GetString(55369));

        byte value = this.buffer[position];
        this.position++;

        return value;
    }

    /// <summary>
    /// Bounds are checked against length before anything is copied. A failed read throws and leaves
    /// position unchanged.
    /// </summary>
    public void ReadBytes(byte[] data, int offset, int count)
    {
        if (count == 0)
            return;

        int newPosition = this.position + count;

        while (newPosition > this.length)
            throw new ItemStateException(StringLookup.GetString(55369));

        Segment<byte> source = this.buffer.Slice(this.position, count);
        source.CopyTo(ArrayExtensions.SliceRange<byte>(data, offset, count));

        this.position = newPosition;
    }

    public byte[] ReadBytes(int count)
    {
        byte[] data = new byte[count];
        ReadBytes(data, 0, count);
        return data;
    }

    /// <summary>
    /// Takes every byte from the cursor up to Length and leaves position equal to length.
    /// </summary>
    public byte[] ReadToEnd()
    {
        return ReadBytes(this.length - this.position);
    }

    /// <summary>
    /// Consumes bytes one at a time and stops at the first nonzero byte, which is already consumed
    /// when the error is thrown. If the factory returns null, a default ItemStateException is
    /// thrown instead.
    /// </summary>
    public void ExpectZeroBytes(int count, System.Func<System.Exception> errorFactory)
    {
        for (int i = 0; i < count; i++)
        {
            byte value = ReadByte();
            if (value != 0)
            {
                System.Exception error = errorFactory();
                if (error == null)
                    error = new ItemStateException(StringLookup.GetString(39383));
                throw error;
            }
        }
    }

    /// <summary>
    /// Rounds the request up to a multiple of 4096. For example, 5000 becomes (5000+4095)&amp;~4095
    /// = 8192. The current segment is copied to the start of the new array, so positions keep their
    /// meaning.
    /// </summary>
    public void EnsureCapacity(int capacity)
    {
        if (this.buffer.Count < capacity)
        {
            byte[] newBuffer = new byte[(capacity + 4095) & ~4095];
            this.buffer.CopyTo(newBuffer);
            this.buffer = newBuffer;
        }
    }

    private void EnsureSpace(int count)
    {
        this.EnsureCapacity(this.position + count);
    }

    /// <summary>
    /// Called after each write so that overwriting bytes in the middle keeps length, while writing
    /// past the end extends it.
    /// </summary>
    private void UpdateLength()
    {
        if (this.position > this.length)
            this.length = this.position;
    }

    public void WriteByte(byte value)
    {
        EnsureSpace(1);
        this.buffer[this.position++] = value;
        UpdateLength();
    }

    public void WriteBool(bool value)
    {
        EnsureSpace(1);
        this.buffer[this.position++] = (byte)(value ? 1 : 0);
        UpdateLength();
    }

    public void WriteUInt16BigEndian(ushort value)
    {
        EnsureSpace(2);
        this.buffer[this.position++] = (byte)((value >> 8) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 0) & 0xFF);
        UpdateLength();
    }

    public void WriteUInt32BigEndian(uint value)
    {
        EnsureSpace(4);
        this.buffer[this.position++] = (byte)((value >> 24) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 16) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 8) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 0) & 0xFF);
        UpdateLength();
    }

    /// <summary>
    /// Writes in the host's byte order: low byte first on little-endian machines, otherwise through
    /// the big-endian writer. This matches ReadUInt32 and ReadInt32, which convert without
    /// reversing.
    /// </summary>
    public void WriteUInt32(uint value)
    {
        if (System.BitConverter.IsLittleEndian)
        {
            EnsureSpace(4);
            this.buffer[this.position++] = (byte)((value >> 0) & 0xFF);
            this.buffer[this.position++] = (byte)((value >> 8) & 0xFF);
            this.buffer[this.position++] = (byte)((value >> 16) & 0xFF);
            this.buffer[this.position++] = (byte)((value >> 24) & 0xFF);
            UpdateLength();
        }
        else
            this.WriteUInt32BigEndian(value);
    }

    public void WriteUInt64BigEndian(ulong value)
    {
        EnsureSpace(8);
        this.buffer[this.position++] = (byte)((value >> 56) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 48) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 40) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 32) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 24) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 16) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 8) & 0xFF);
        this.buffer[this.position++] = (byte)((value >> 0) & 0xFF);
        UpdateLength();
    }

    public void WriteBytes(byte[] data, int offset, int count)
    {
        CoreUtilities.ValidateBufferRange(data, offset, count);

        EnsureSpace(count);
        ArrayExtensions.SliceRange<byte>(data, offset, count).CopyTo(this.buffer.Slice(this.position, count));
        this.position += count;
        UpdateLength();
    }

    /// <summary>
    /// Writes the encoded text followed by a single 0 terminator, the layout that ReadCString scans
    /// for.
    /// </summary>
    public void WriteCString(string value)
    {
        byte[] data = this.encoding.GetBytes(value);
        WriteBytes(data);
        WriteByte((byte)'\x0');
    }

    public void WriteZeros(int count)
    {
        EnsureSpace(count);
        for (int i = 0; i < count; i++)
            this.buffer[this.position++] = (byte)0;
        UpdateLength();
    }

    /// <summary>
    /// Unlike WriteZeros, which accepts 0, this rejects a count of zero or less.
    /// </summary>
    public void WriteFill(byte value, int count)
    {
        while (count <= 0)
            throw new System.ArgumentOutOfRangeException(StringLookup.GetString(39363));

        EnsureSpace(count);

        for (int i = 0; i < count; i++)
            this.buffer[this.position++] = value;

        UpdateLength();
    }

    public void WriteInt16BigEndian(short value)
    {
        WriteUInt16BigEndian((ushort)value);
    }

    public void WriteInt32BigEndian(int value)
    {
        WriteUInt32BigEndian((uint)value);
    }

    public void WriteInt32(int value)
    {
        WriteUInt32((uint)value);
    }

    public void WriteInt64BigEndian(long value)
    {
        WriteUInt64BigEndian((ulong)value);
    }

    public void WriteBytes(byte[] data)
    {
        WriteBytes(data, 0, data.Length);
    }

    /// <summary>
    /// Block layout is a 4-byte big-endian count followed by the bytes, as read back by ReadBlock
    /// and SkipBlock.
    /// </summary>
    public void WriteBlock(byte[] data, int offset, int count)
    {
        WriteInt32BigEndian(count);
        this.WriteBytes(data, offset, count);
    }

    public void WriteBlock(byte[] data)
    {
        WriteInt32BigEndian(data.Length);
        this.WriteBytes(data, 0, data.Length);
    }

    public void WriteString(string value)
    {
        byte[] data = this.encoding.GetBytes(value);

        this.WriteBlock(data, 0, data.Length);
    }

    public void WriteStringArray(string[] values)
    {
        // A null array is written as an empty block.
        if (values == null)
        {
            WriteInt32BigEndian(0);
        }
        else
        {
            this.WriteString(System.String.Join(StringLookup.GetString(14358), values));
        }
    }

    public void WriteEncodedBytes(byte[] data)
    {
        this.WriteEncodedBytes(data, 0, data.Length);
    }

    /// <summary>
    /// Leading zero bytes are dropped. If nothing is left, or the first remaining byte has its top
    /// bit set, one zero byte is put in front and counted in the prefix. For example, {00, 80, 01}
    /// becomes the length 3 followed by 00 80 01, and an empty or all-zero input becomes length 1
    /// followed by a single 00.
    /// </summary>
    public void WriteEncodedBytes(byte[] data, int offset, int count)
    {
        while (count > 0 && data[offset] == 0)
        {
            offset++;
            count--;
        }

        if (count == 0 || data[offset] >= 128)
        {
            WriteInt32BigEndian(count + 1);
            WriteByte(0);
        }
        else
        {
            WriteInt32BigEndian(count);
        }

        this.WriteBytes(data, offset, count);
    }

    /// <summary>
    /// Hands this buffer to the handler, which does the actual work.
    /// </summary>
    public void Accept(IHandler handler)
    {
        handler.Handle(this);
    }

    public bool ReadBool()
    {
        byte value = ReadByte();
        return (value == 0) ? false : true;
    }

    /// <summary>
    /// The 8 bytes arrive most significant first and are reversed on little-endian hosts, because
    /// BitConverter uses host order. For example, 00 00 01 02 read as an Int32 gives 258.
    /// </summary>
    public long ReadInt64BigEndian()
    {
        ReadBytes(scratch, 0, 8);
        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(scratch, 0, 8);
        return System.BitConverter.ToInt64(scratch, 0);
    }

    public ulong ReadUInt64BigEndian()
    {
        ReadBytes(scratch, 0, 8);

        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(scratch, 0, 8);

        return System.BitConverter.ToUInt64(scratch, 0);
    }

    public int ReadInt32BigEndian()
    {
        ReadBytes(scratch, 0, 4);

        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(scratch, 0, 4);

        return System.BitConverter.ToInt32(scratch, 0);
    }

    /// <summary>
    /// No reversal is done here, so the bytes are read in the host's order.
    /// </summary>
    public int ReadInt32()
    {
        ReadBytes(scratch, 0, 4);
        return System.BitConverter.ToInt32(scratch, 0);
    }

    public uint ReadUInt32BigEndian()
    {
        ReadBytes(scratch, 0, 4);
        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(scratch, 0, 4);
        return System.BitConverter.ToUInt32(scratch, 0);
    }

    public uint ReadUInt32()
    {
        ReadBytes(scratch, 0, 4);
        return System.BitConverter.ToUInt32(scratch, 0);
    }

    public short ReadInt16BigEndian()
    {
        ReadBytes(scratch, 0, 2);

        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(scratch, 0, 2);

        return System.BitConverter.ToInt16(scratch, 0);
    }

    public ushort ReadUInt16BigEndian()
    {
        ReadBytes(scratch, 0, 2);

        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(scratch, 0, 2);

        return System.BitConverter.ToUInt16(scratch, 0);
    }

    public byte[] ReadBlock()
    {
        int count = ReadInt32BigEndian();

        // The count is checked before any allocation, so a corrupt prefix cannot request more than
        // MaxArrayLength bytes.
        while (count > MaxArrayLength || count < 0)
            throw new ItemStateException(StringLookup.GetString(39207));


        byte[] data = new byte[count];
        ReadBytes(data, 0, count);
        return data;
    }

    /// <summary>
    /// Scans from the cursor through the first zero byte, counting consumed bytes in end. For
    /// example, 'h' 'i' 0 read at start 10 gives end 13 and count 13-10-1 = 2, so the terminator is
    /// consumed but not decoded.
    /// </summary>
    public string ReadCString()
    {
        int start;
        byte[] data = this.GetRawArray(out start);
        int end = start;

        while (true)
        {
            while (position >= length)
                throw new ItemStateException(StringLookup.GetString(55369));

            byte value = buffer[position];
            position++;
            end++;

            if (value == 0)
                break;
        }

        int count = (end - start - 1);

        return this.encoding.GetString(data, start, count);
    }

    public string ReadBlockString()
    {
        return this.ReadBlockStringCore(true);
    }

    private string ReadBlockStringCore(bool forDisplay)
    {
        int count = ReadInt32BigEndian();
        while (count < 0 || count > MaxArrayLength)
            throw new ItemStateException(StringLookup.GetString(39417));

        // An empty block returns at once, and position already sits past its prefix.
        if (count == 0)
            return "";

        int newPosition = position + count;

        if (newPosition > length)
            throw new ItemStateException(StringLookup.GetString(55369));

        int offset;
        byte[] data = this.GetRawArray(out offset);

        string result;

        if (forDisplay)
            result = TextEncodings.GetDisplayString(encoding, data, offset, count);
        else
            result = this.encoding.GetString(data, offset, count);

        // The cursor moves only after decoding, so if decoding throws, only the prefix has been
        // consumed.
        position = newPosition;

        return result;
    }

    /// <summary>
    /// Gives decoders an array and a start index so they can call Encoding.GetString directly
    /// without slicing.
    /// </summary>
    private byte[] GetRawArray(out int offset)
    {
        byte[] data;
        bool copied = !this.buffer.IsContiguous;
        if (copied)
            data = this.buffer.ToArray();
        else
            data = this.buffer.Array;
        // When the array is used in place, the offset combines the read position with the
        // segment's own start. A copied array starts at the segment's start, so only the read
        // position is added.
        offset = copied ? (this.position) : (this.position + this.buffer.Offset);
        return data;
    }

    public string ReadBlockStringRaw()
    {
        return this.ReadBlockStringCore(false);
    }

    public Segment<byte> GetBufferView()
    {
        return this.buffer;
    }

    /// <summary>
    /// Reads one block string and splits it on commas. An empty block gives a one-element array
    /// holding an empty string.
    /// </summary>
    public string[] ReadStringArray()
    {
        string value = ReadBlockString();
        return value.Split(',');
    }

    /// <summary>
    /// Reads a length prefix of up to 4096, then skips leading zero bytes and returns the remaining
    /// bytes starting with the first nonzero one. For example, length 3 followed by 00 80 01
    /// returns {80, 01}, and a block of only zeros returns an empty array.
    /// </summary>
    public byte[] ReadEncodedBytes()
    {
        int count = ReadInt32BigEndian();
        while (count < 0 || count > 4096)
            throw new ItemStateException(StringLookup.GetString(39207));
        byte first = 0;
        do
        {
            if (count == 0)
                return new byte[0];
            first = ReadByte();
            count--;
        } while (first == 0);
        byte[] data = new byte[count + 1];
        data[0] = first;
        ReadBytes(data, 1, count);
        return data;
    }
}
