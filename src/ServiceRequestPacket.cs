using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH packets from service negotiation protocol.
/// </summary>
/// <remarks>
/// <para>
/// SSH_MSG_SERVICE_REQUEST(5) <br/>
/// string    service name <br/>
/// </para>
/// </remarks>
internal class ServiceRequestPacket : ChannelPacket {
    /// <summary>
    /// This holds the service name requested by the peer, and it is sent as a string.
    /// </summary>
    private readonly string serviceName;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        buffer.WriteString(this.serviceName);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public ServiceRequestPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_SERVICE_REQUEST) {
        
        try {
            // service name
            this.serviceName = buffer.ReadBlockString();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="serviceName">Service name</param>
    public ServiceRequestPacket(string serviceName) : base(SshPacketType.SSH_MSG_SERVICE_REQUEST) {
        
        // No validation is done; the name is written exactly as given.
        this.serviceName = serviceName;
    }

    /// <summary> Read-only accessor to the service name. </summary>
    public string ServiceName {
        get {
            return this.serviceName;
        }
    }
}
