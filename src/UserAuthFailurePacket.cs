/*
 * Holds an authentication failure: the methods that may still be tried and a partial-success flag,
 * read and written in that order as a string array and then a bool.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthFailurePacket : ChannelPacket
{
    private string[] allowedMethods;
    private bool partialSuccess;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteStringArray(this.allowedMethods);
        buffer.WriteBool(this.partialSuccess);
    }

    public UserAuthFailurePacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_USERAUTH_FAILURE)
    {
        try
        {
            this.allowedMethods = packet.ReadStringArray();
            this.partialSuccess = packet.ReadBool();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public UserAuthFailurePacket(bool partialSuccess, params string[] remainingAuthentications) : base(SshPacketType.SSH_MSG_USERAUTH_FAILURE)
    {
        // A null list becomes an empty array, so WritePayload always has an array to write. A
        // params call with no names also yields an empty array.
        if (remainingAuthentications == null)
        {
            this.allowedMethods = new string[0];
        }
        else
        {
            this.allowedMethods = remainingAuthentications;
        }
        this.partialSuccess = partialSuccess;
    }

    public string[] AllowedMethods
    {
        get
        {
            return this.allowedMethods;
        }
    }

    public bool PartialSuccess
    {
        get
        {
            return this.partialSuccess;
        }
    }
}
