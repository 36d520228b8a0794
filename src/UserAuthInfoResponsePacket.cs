/*
 * Holds the responses to an info request as a string list, written as a 32-bit count followed by
 * each response string. The parsing constructor reads the same layout. The protected constructor
 * leaves responses null, for subclasses that write their own payload.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthInfoResponsePacket : ChannelPacket
{
    private string[] responses;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteUInt32BigEndian((uint) this.responses.Length);
        for (int i = 0; i < this.responses.Length; i++)
        {
            buffer.WriteString(this.responses[i]);
        }
    }

    protected UserAuthInfoResponsePacket() : base(SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE)
    {
    }

    public UserAuthInfoResponsePacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE)
    {
        try
        {
            int numResponses = packet.ReadInt32BigEndian();
            // A count of 2^31 or more reads as negative and is rejected; the catch below rewraps
            // the throw.
            if (numResponses < 0)
            {
                throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993));
            }
            List<string> responseList = new List<string>();
            for (int i = 0; i < numResponses; i++)
            {
                responseList.Add(packet.ReadBlockString());
            }
            this.responses = responseList.ToArray();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public UserAuthInfoResponsePacket(params string[] responses) : base(SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE)
    {
        // The given array is kept by reference, and a call with no arguments stores an empty
        // array.
        this.responses = responses;
    }

    public string[] Responses
    {
        get
        {
            return this.responses;
        }
    }
}
