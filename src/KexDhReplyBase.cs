/*
 * Base for key-exchange replies holding a host key blob, a server public value and a signature
 * blob. The parsing constructor reads them in that order: the middle value in encoded form and the
 * other two as length-prefixed blocks. WritePayload uses the same three encodings, so a parsed
 * reply serializes back to the same layout.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class KexDhReplyBase : ChannelPacket
{
    private byte[] hostKey;
    private byte[] serverPublicValue;
    private byte[] signature;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteBlock(this.hostKey);
        buffer.WriteEncodedBytes(this.serverPublicValue);
        buffer.WriteBlock(this.signature);
    }

    public KexDhReplyBase(BinaryBuffer packet, SshPacketType packetType) : base(packetType)
    {
        try
        {
            this.hostKey = packet.ReadBlock();
            this.serverPublicValue = packet.ReadEncodedBytes();
            this.signature = packet.ReadBlock();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    /// <summary>
    /// The three arrays are stored by reference, not copied.
    /// </summary>
    public KexDhReplyBase(byte[] hostKey, byte[] serverPublicValue, byte[] signature, SshPacketType packetType) : base(packetType)
    {
        this.hostKey = hostKey;
        this.serverPublicValue = serverPublicValue;
        this.signature = signature;
    }

    public byte[] HostKey
    {
        get
        {
            return this.hostKey;
        }
    }

    public byte[] ServerPublicValue
    {
        get
        {
            return this.serverPublicValue;
        }
    }

    public byte[] Signature
    {
        get
        {
            return this.signature;
        }
    }
}
