using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Packet sent over an SSH channel.
/// </summary>
internal abstract class ChannelPacket : IHandler
{
	// real packet type (at the start of packet)
	private SshPacketType packetType;

	/// <summary>
	/// Serializes the packet body.
	/// </summary>
	/// <param name="a">Target buffer.</param>
	protected abstract void WritePayload(BinaryBuffer buffer);

	/// <summary>
	/// Gets or sets the packet type.
	/// </summary>
	/// <value>The type of the packet.</value>
	public SshPacketType PacketType
	{
		get
		{
			return packetType;
		}
		set
		{
			packetType = value;
		}
	}

	/// <summary>
	/// The packet type byte must come before the payload, since the other side dispatches on it.
	/// </summary>
	void IHandler.Handle(BinaryBuffer a)
	{
		// write packet type
		a.WriteByte((byte)packetType);

		// write the packet content
		WritePayload(a);
	}

	/// <summary>
	/// Gets a value indicating whether the other side is asked for a reply.
	/// </summary>
	public virtual bool WantsReply
	{
		get { return true; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ChannelPacket"/> class.
	/// </summary>
	/// <param name="a">A type of packet.</param>
	public ChannelPacket(SshPacketType a)
	{
		// The type given here may be replaced later through PacketType, as the reusable channel
		// writer does.
		packetType = a;
	}
}

/// <summary>
/// Provides base functionality for a service hosting SSH channels.
/// </summary>
internal abstract class ChannelHost
{
	/// <summary>
	/// When overridden in a derived class, gets the service name.
	/// </summary>
	/// <value>The service name.</value>
	public abstract string ChannelTypeName
	{
		get;
	}

	/// <summary>
	/// Gets the channels of the service.
	/// </summary>
	public abstract ISshStreamEx[] GetChannels();

	/// <summary>
	/// Sets the transport associated with the service.
	/// </summary>
	/// <param name="transport">The transport.</param>
	protected internal abstract void Initialize(SshTransport transport);

	/// <summary>
	/// Processes a packet.
	/// </summary>
	/// <param name="type">Packet type.</param>
	/// <param name="data">Packet data.</param>
	protected internal abstract void HandlePacket(SshPacketType type, BinaryBuffer data);

	/// <summary>
	/// Called when closing the connection, closes all channels.
	/// </summary>
	protected internal abstract void CloseAll();
}
