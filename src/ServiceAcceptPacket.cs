using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH packets from service negotiation protocol.
/// </summary>
/// <remarks>
/// <para>
/// SSH_MSG_SERVICE_ACCEPT(6) <br/>
/// string    service name <br/>
/// </para>
/// </remarks>
internal class ServiceAcceptPacket : ChannelPacket {
    /// <summary> Service name. </summary>
    private readonly string serviceName;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        buffer.WriteString(this.serviceName);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public ServiceAcceptPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_SERVICE_ACCEPT) {
        
        try {
            // service name
            this.serviceName = buffer.ReadBlockString();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="serviceName">Service name</param>
    public ServiceAcceptPacket(string serviceName) : base(SshPacketType.SSH_MSG_SERVICE_ACCEPT) {
        
        // The accepted name is stored unchanged; whether it matches the request is checked outside
        // this class.
        this.serviceName = serviceName;
    }

    /// <summary> Read-only accessor to the service name. </summary>
    public string ServiceName {
        get {
            return this.serviceName;
        }
    }
}
