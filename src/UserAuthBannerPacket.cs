/*
 * Carries an authentication banner: the banner text followed by a second string that is written
 * empty and, when parsing, read and dropped. One constructor parses, the other wraps a message for
 * sending.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthBannerPacket : ChannelPacket
{
    private string banner;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteString(this.banner);
        buffer.WriteString("");
    }

    public UserAuthBannerPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_USERAUTH_BANNER)
    {
        try
        {
            this.banner = packet.ReadBlockString();
            // Read only to move past the second string.
            packet.ReadBlockString();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public UserAuthBannerPacket(string message) : base(SshPacketType.SSH_MSG_USERAUTH_BANNER)
    {
        this.banner = message;
    }

    public string Banner
    {
        get
        {
            return this.banner;
        }
    }
}
