using System;

/// <summary>
/// File attributes whose layout depends on version: version 4 and later add a type byte, owner and
/// group names and 64-bit times with optional nanoseconds.
/// </summary>
internal class RecordHeader2
{
    private int version;
    private readonly ChannelFlags flags;
    private readonly AlertLevel2 mode;
    private readonly long offset;
    private readonly int firstA;
    private readonly int firstB;
    private readonly string owner;
    private readonly string group;
    private readonly uint checksum;
    private readonly long modifiedSeconds;
    private readonly int modifiedNanos;
    private readonly long createdSeconds;
    private readonly int createdNanos;
    private readonly long accessedSeconds;
    private readonly int accessedNanos;
    public int Version
    {
        get
        {
            return this.version;
        }
    }
    public int HeaderSize
    {
        get
        {
            return 48;
        }
    }
    public ChannelFlags Flags
    {
        get
        {
            return this.flags;
        }
    }
    public AlertLevel2 Mode
    {
        get
        {
            return this.mode;
        }
    }
    public long Offset
    {
        get
        {
            return this.offset;
        }
    }
    public int FirstA
    {
        get
        {
            return this.firstA;
        }
    }
    public int FirstB
    {
        get
        {
            return this.firstB;
        }
    }
    public uint Checksum
    {
        get
        {
            return this.checksum;
        }
    }
    public System.DateTime Created
    {
        get
        {
            return UnixTime.FromUnixTime(createdSeconds, createdNanos);
        }
    }
    public System.DateTime Modified
    {
        get
        {
            return UnixTime.FromUnixTime(modifiedSeconds, modifiedNanos);
        }
    }
    public System.DateTime Accessed
    {
        get
        {
            return UnixTime.FromUnixTime(accessedSeconds, accessedNanos);
        }
    }

    public RecordHeader2(int version, ChannelFlags flags, long offset, int firstA, int firstB, string owner, string group, uint checksum, AlertLevel2 mode, System.DateTime created, System.DateTime modified, System.DateTime accessed)
    {
        this.version = version;
        // Acl and Extended are cleared because WriteTo never writes their data; leaving them set
        // would announce fields that never follow.
        this.flags = flags & ~(ChannelFlags.Acl | ChannelFlags.Extended);
        this.mode = mode;
        this.offset = offset;
        this.owner = owner;
        this.group = group;
        this.firstA = firstA;
        this.firstB = firstB;
        this.checksum = checksum;
        createdSeconds = UnixTime.ToUnixTime(created);
        createdNanos = UnixTime.GetNanoseconds(created);
        modifiedSeconds = UnixTime.ToUnixTime(modified);
        modifiedNanos = UnixTime.GetNanoseconds(modified);
        accessedSeconds = UnixTime.ToUnixTime(accessed);
        accessedNanos = UnixTime.GetNanoseconds(accessed);
    }
    public RecordHeader2(BinaryBuffer buffer, int version)
    {
        this.version = version;
        // The read order below has to mirror WriteTo exactly; each flag controls whether its field
        // is present.
        flags = (ChannelFlags)buffer.ReadUInt32BigEndian();
        if (this.version >= 4)
        {
            mode = (AlertLevel2)buffer.ReadByte();
        }
        if ((flags & ChannelFlags.Size) != 0)
        {
            offset = buffer.ReadInt64BigEndian();
        }
        // Below version 4 the ids are two integers; from version 4 on they are two strings.
        if ((flags & ChannelFlags.UidGid) != 0)
        {
            if (this.version < 4)
            {
                firstA = buffer.ReadInt32BigEndian();
                firstB = buffer.ReadInt32BigEndian();
            }
            else
            {
                owner = buffer.ReadBlockString();
                group = buffer.ReadBlockString();
            }
        }
        if ((flags & ChannelFlags.Permissions) != 0)
        {
            checksum = buffer.ReadUInt32BigEndian();
        }
        if (this.version < 4)
        {
            if ((flags & ChannelFlags.AccessTime) != 0)
            {
                // Old versions store 32-bit unsigned seconds, widened without a sign so values
                // above 2^31 stay positive.
                modifiedSeconds = (long)((ulong)buffer.ReadUInt32BigEndian());
                accessedSeconds = (long)((ulong)buffer.ReadUInt32BigEndian());
            }
        }
        else
        {
            if ((flags & ChannelFlags.AccessTime) != 0)
            {
                // Values above long.MaxValue are clamped so that the cast to long can never turn
                // negative.
                modifiedSeconds = (long)Math.Min(buffer.ReadUInt64BigEndian(), 9223372036854775807UL);
                if ((flags & ChannelFlags.SubsecondTimes) != 0)
                {
                    // Nanoseconds are capped at 999999999 to stay below one second.
                    modifiedNanos = (int)Math.Min((ulong)buffer.ReadUInt32BigEndian(), 999999999UL);
                }
            }
            if ((flags & ChannelFlags.CreateTime) != 0)
            {
                createdSeconds = (long)Math.Min(buffer.ReadUInt64BigEndian(), 9223372036854775807UL);
                if ((flags & ChannelFlags.SubsecondTimes) != 0)
                {
                    createdNanos = (int)Math.Min((ulong)buffer.ReadUInt32BigEndian(), 999999999UL);
                }
            }
            if ((flags & ChannelFlags.ModifyTime) != 0)
            {
                accessedSeconds = (long)Math.Min(buffer.ReadUInt64BigEndian(), 9223372036854775807UL);
                if ((flags & ChannelFlags.SubsecondTimes) != 0)
                {
                    accessedNanos = (int)Math.Min((ulong)buffer.ReadUInt32BigEndian(), 999999999UL);
                }
            }
            // The ACL block is read and thrown away so the cursor moves past it; the data is not
            // kept.
            if ((flags & ChannelFlags.Acl) != 0)
            {
                buffer.ReadBlock();
            }
        }
        // Acl and Extended are cleared because WriteTo never writes their data.
        flags &= ~(ChannelFlags.Acl | ChannelFlags.Extended);
    }
    public void WriteTo(BinaryBuffer buffer)
    {
        buffer.WriteUInt32BigEndian((uint)flags);
        if (version >= 4)
        {
            buffer.WriteByte((byte)mode);
        }
        if ((flags & ChannelFlags.Size) != 0)
        {
            buffer.WriteInt64BigEndian(offset);
        }
        if ((flags & ChannelFlags.UidGid) != 0)
        {
            if (version < 4)
            {
                buffer.WriteInt32BigEndian(firstA);
                buffer.WriteInt32BigEndian(firstB);
            }
            else
            {
                buffer.WriteString(owner);
                buffer.WriteString(group);
            }
        }
        if ((flags & ChannelFlags.Permissions) != 0)
        {
            buffer.WriteUInt32BigEndian(checksum);
        }
        // Old versions write modified then accessed times only, each clamped to 0..4294967295; a
        // negative time becomes 0.
        if (version < 4)
        {
            if ((flags & ChannelFlags.AccessTime) != 0)
            {
                buffer.WriteUInt32BigEndian((uint)Math.Min(4294967295L, Math.Max(0L, modifiedSeconds)));
                buffer.WriteUInt32BigEndian((uint)Math.Min(4294967295L, Math.Max(0L, accessedSeconds)));
            }
            // Create times and nanoseconds exist only from version 4, so older output stops here.
            return;
        }
        if ((flags & ChannelFlags.AccessTime) != 0)
        {
            // Negative seconds are written as 0 so the cast to ulong cannot wrap around to a huge
            // value.
            buffer.WriteUInt64BigEndian((ulong)Math.Max(0L, modifiedSeconds));
            if ((flags & ChannelFlags.SubsecondTimes) != 0)
            {
                buffer.WriteInt32BigEndian(modifiedNanos);
            }
        }
        if ((flags & ChannelFlags.CreateTime) != 0)
        {
            buffer.WriteUInt64BigEndian((ulong)Math.Max(0L, createdSeconds));
            if ((flags & ChannelFlags.SubsecondTimes) != 0)
            {
                buffer.WriteInt32BigEndian(createdNanos);
            }
        }
        if ((flags & ChannelFlags.ModifyTime) != 0)
        {
            buffer.WriteUInt64BigEndian((ulong)Math.Max(0L, accessedSeconds));
            if ((flags & ChannelFlags.SubsecondTimes) != 0)
            {
                buffer.WriteInt32BigEndian(accessedNanos);
            }
        }
    }
}
