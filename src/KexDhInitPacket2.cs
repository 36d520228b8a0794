using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary> Represents SSH_MSG_KEXDH_INIT packet. </summary>
/// <remarks>
/// <para>
/// SSH_MSG_KEXDH_INIT (30) <br/>
/// string e - the client's exchange value <br/>
/// </para>
/// </remarks>
internal class KexDhInitPacket2 : ChannelPacket {
    /// <summary> Value of e (the client's random number). </summary>
    private byte[] exchangeValue;

    /// <summary> Writes packet body to a given packet buffer. </summary>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The value is written as a length-prefixed block, mirroring ReadBlock in the parsing
        // constructor, so a round trip yields the same bytes.
        buffer.WriteBlock(this.exchangeValue);
    }

    /// <summary> Parses packet contents. Packet buffer is at the beginning of the packet. </summary>
    public KexDhInitPacket2(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_KEXDH_INIT) {

        // Any read failure, including a truncated buffer, is turned into a ProtocolException that
        // keeps the original exception as its inner cause.
        try {
            this.exchangeValue = buffer.ReadBlock();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of this object. </summary>
    /// <param name="e">Value of "e" (the client's random number). </param>
    public KexDhInitPacket2(byte[] e) : base(SshPacketType.SSH_MSG_KEXDH_INIT) {

        // The array is stored by reference, so later changes by the caller show up in the
        // serialized packet.
        this.exchangeValue = e ;
    }

    /// <summary> Gets value of "e". </summary>
    public byte[] GetExchangeValue() {
        return this.exchangeValue ;
    }
}
