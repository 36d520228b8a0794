/// <summary>
/// Describes one directory entry: a file name, a second long name for versions below 4, and an
/// attribute header. Reading and writing use the same version-dependent order: name, long name if
/// present, then header.
/// </summary>
internal class FieldEntry
{
    private readonly int version;
    private readonly string fileName;
    private readonly string longName;
    private readonly RecordHeader2 header;
    public int Size
    {
        get
        {
            int num;

            num = fileName.Length + header.HeaderSize;

            // String lengths in characters are added to the header's fixed 48, so below version 4
            // names of 5 and 20 characters give 5 + 48 + 20 = 73.
            if (version < 4)
                num = num + longName.Length;

            return num;
        }
    }

    public FieldEntry(string fileName, string longName, RecordHeader2 header)
    {
        version = header.Version;
        this.fileName = fileName;
        this.longName = longName;
        this.header = header;
    }
    public FieldEntry(int version, string fileName)
    {
        this.version = version;
        this.fileName = fileName;
        longName = fileName;
    }
    public FieldEntry(BinaryBuffer buffer, int version)
    {
        this.version = version;
        fileName = buffer.ReadBlockStringRaw();
        if (version < 4)
        {
            longName = buffer.ReadBlockStringRaw();
        }
        header = new RecordHeader2(buffer, version);
    }
    public void WriteTo(BinaryBuffer buffer)
    {
        buffer.WriteString(fileName);
        if (version < 4)
        {
            buffer.WriteString(longName);
        }
        if (header != null)
        {
            header.WriteTo(buffer);
            return;
        }
        // Without a header an empty attribute block is written: a zero flag word and, from version
        // 4, a type byte of 5.
        buffer.WriteUInt32BigEndian(0U);
        if (version >= 4)
        {
            buffer.WriteByte(5);
        }
    }
}
