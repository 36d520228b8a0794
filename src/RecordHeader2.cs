/*
 * Holds file attributes and converts them to and from a binary form whose layout depends on the
 * protocol version. A leading flag word decides which fields follow, and the buffer constructor
 * and WriteTo test the same bits in the same order, so they must change together. Versions below 4
 * use numeric uid and gid plus 32-bit access and modify seconds. Version 4 and later add a type
 * byte, owner and group strings, 64-bit seconds for access, create and modify times with optional
 * nanoseconds, and an ACL block that is skipped. Times are stored as Unix seconds plus nanoseconds
 * and converted to DateTime only when a property is read.
 */
using System;

internal class RecordHeader2
{
    private int version;
    private readonly ChannelFlags flags;
    private readonly AlertLevel2 fileType;
    private readonly long size;
    private readonly int uid;
    private readonly int gid;
    private readonly string owner;
    private readonly string group;
    private readonly uint permissions;
    private readonly long accessedSeconds;
    private readonly int accessedNanos;
    private readonly long createdSeconds;
    private readonly int createdNanos;
    private readonly long modifiedSeconds;
    private readonly int modifiedNanos;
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
            // This is a fixed 48 whatever the flags or version; FieldEntry.Size adds it to the
            // name lengths.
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
    public AlertLevel2 FileType
    {
        get
        {
            return this.fileType;
        }
    }
    public long Size
    {
        get
        {
            return this.size;
        }
    }
    public int Uid
    {
        get
        {
            return this.uid;
        }
    }
    public int Gid
    {
        get
        {
            return this.gid;
        }
    }
    public uint Permissions
    {
        get
        {
            return this.permissions;
        }
    }
    /// <summary>
    /// A header parsed below version 4 never reads a create time, so createdSeconds and
    /// createdNanos stay 0 here.
    /// </summary>
    public System.DateTime Created
    {
        get
        {
            return UnixTime.FromUnixTime(createdSeconds, createdNanos);
        }
    }
    public System.DateTime Accessed
    {
        get
        {
            return UnixTime.FromUnixTime(accessedSeconds, accessedNanos);
        }
    }
    public System.DateTime Modified
    {
        get
        {
            return UnixTime.FromUnixTime(modifiedSeconds, modifiedNanos);
        }
    }

    public RecordHeader2(int version, ChannelFlags flags, long size, int uid, int gid, string owner, string group, uint permissions, AlertLevel2 fileType, System.DateTime created, System.DateTime accessed, System.DateTime modified)
    {
        this.version = version;
        // This is the same masking the buffer constructor applies, so both constructors give
        // WriteTo a flag word it can fully honor.
        this.flags = flags & ~(ChannelFlags.Acl | ChannelFlags.Extended);
        this.fileType = fileType;
        this.size = size;
        this.owner = owner;
        this.group = group;
        this.uid = uid;
        this.gid = gid;
        this.permissions = permissions;
        // Each DateTime is split into whole Unix seconds and a nanosecond part, so WriteTo can
        // emit either the 32-bit or the 64-bit time form.
        createdSeconds = UnixTime.ToUnixTime(created);
        createdNanos = UnixTime.GetNanoseconds(created);
        accessedSeconds = UnixTime.ToUnixTime(accessed);
        accessedNanos = UnixTime.GetNanoseconds(accessed);
        modifiedSeconds = UnixTime.ToUnixTime(modified);
        modifiedNanos = UnixTime.GetNanoseconds(modified);
    }
    public RecordHeader2(BinaryBuffer buffer, int version)
    {
        this.version = version;
        // The 32-bit flag word comes first and governs which of the following fields exist; any
        // absent field keeps its default of zero or null.
        flags = (ChannelFlags)buffer.ReadUInt32BigEndian();
        if (this.version >= 4)
        {
            // Below version 4 there is no type byte, so fileType stays at its default.
            fileType = (AlertLevel2)buffer.ReadByte();
        }
        if ((flags & ChannelFlags.Size) != 0)
        {
            size = buffer.ReadInt64BigEndian();
        }
        if ((flags & ChannelFlags.UidGid) != 0)
        {
            // Old versions carry numeric ids and newer ones owner and group strings; only one pair
            // is filled and the other stays default.
            if (this.version < 4)
            {
                uid = buffer.ReadInt32BigEndian();
                gid = buffer.ReadInt32BigEndian();
            }
            else
            {
                owner = buffer.ReadBlockString();
                group = buffer.ReadBlockString();
            }
        }
        if ((flags & ChannelFlags.Permissions) != 0)
        {
            permissions = buffer.ReadUInt32BigEndian();
        }
        // Below version 4 the AccessTime bit covers both access and modify seconds, each read as
        // an unsigned 32-bit value.
        if (this.version < 4)
        {
            if ((flags & ChannelFlags.AccessTime) != 0)
            {
                accessedSeconds = (long)((ulong)buffer.ReadUInt32BigEndian());
                modifiedSeconds = (long)((ulong)buffer.ReadUInt32BigEndian());
            }
        }
        else
        {
            if ((flags & ChannelFlags.AccessTime) != 0)
            {
                // Unsigned 64-bit seconds are clamped to long.MaxValue, so the cast to long cannot
                // turn negative.
                accessedSeconds = (long)Math.Min(buffer.ReadUInt64BigEndian(), 9223372036854775807UL);
                // Nanoseconds follow a timestamp only when SubsecondTimes is set, and values above
                // 999999999 are clamped to it.
                if ((flags & ChannelFlags.SubsecondTimes) != 0)
                {
                    accessedNanos = (int)Math.Min((ulong)buffer.ReadUInt32BigEndian(), 999999999UL);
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
                modifiedSeconds = (long)Math.Min(buffer.ReadUInt64BigEndian(), 9223372036854775807UL);
                if ((flags & ChannelFlags.SubsecondTimes) != 0)
                {
                    modifiedNanos = (int)Math.Min((ulong)buffer.ReadUInt32BigEndian(), 999999999UL);
                }
            }
            if ((flags & ChannelFlags.Acl) != 0)
            {
                // The ACL block is read only to move past it; its content is discarded.
                buffer.ReadBlock();
            }
        }
        // Acl and Extended are cleared because WriteTo never writes their data.
        flags &= ~(ChannelFlags.Acl | ChannelFlags.Extended);
    }
    public void WriteTo(BinaryBuffer buffer)
    {
        // Fields are written in the same order the buffer constructor reads them.
        buffer.WriteUInt32BigEndian((uint)flags);
        if (version >= 4)
        {
            buffer.WriteByte((byte)fileType);
        }
        if ((flags & ChannelFlags.Size) != 0)
        {
            buffer.WriteInt64BigEndian(size);
        }
        if ((flags & ChannelFlags.UidGid) != 0)
        {
            if (version < 4)
            {
                buffer.WriteInt32BigEndian(uid);
                buffer.WriteInt32BigEndian(gid);
            }
            else
            {
                buffer.WriteString(owner);
                buffer.WriteString(group);
            }
        }
        if ((flags & ChannelFlags.Permissions) != 0)
        {
            buffer.WriteUInt32BigEndian(permissions);
        }
        // Old versions write accessed then modified times only, each clamped to 0..4294967295; a
        // negative time becomes 0.
        if (version < 4)
        {
            if ((flags & ChannelFlags.AccessTime) != 0)
            {
                buffer.WriteUInt32BigEndian((uint)Math.Min(4294967295L, Math.Max(0L, accessedSeconds)));
                buffer.WriteUInt32BigEndian((uint)Math.Min(4294967295L, Math.Max(0L, modifiedSeconds)));
            }
            return;
        }
        // From version 4 every time is written as 64-bit seconds with negatives sent as 0, and
        // nanoseconds go out as a signed 32-bit value.
        if ((flags & ChannelFlags.AccessTime) != 0)
        {
            buffer.WriteUInt64BigEndian((ulong)Math.Max(0L, accessedSeconds));
            if ((flags & ChannelFlags.SubsecondTimes) != 0)
            {
                buffer.WriteInt32BigEndian(accessedNanos);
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
            buffer.WriteUInt64BigEndian((ulong)Math.Max(0L, modifiedSeconds));
            if ((flags & ChannelFlags.SubsecondTimes) != 0)
            {
                buffer.WriteInt32BigEndian(modifiedNanos);
            }
        }
    }
}
