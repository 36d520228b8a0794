/*
 * Base for key-exchange packets whose body is one encoded byte value, stored as the payload. The
 * value is either parsed through ReadPayload or taken as given. WritePayload writes it back with
 * the matching encoding.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class KexDhPacketBase : ChannelPacket
{
    private byte[] payload;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteEncodedBytes(this.payload);
    }

    protected virtual void ReadPayload(BinaryBuffer packet)
    {
        try
        {
            this.payload = packet.ReadEncodedBytes();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public KexDhPacketBase(BinaryBuffer packet, SshPacketType packetType) : base(packetType)
    {
        // ReadPayload is virtual and is called from this constructor, so an override runs before
        // the derived constructor body.
        this.ReadPayload(packet);
    }

    public KexDhPacketBase(byte[] e, SshPacketType packetType) : base(packetType)
    {
        this.payload = e;
    }

    public byte[] Payload
    {
        get
        {
            return this.payload;
        }
    }
}
