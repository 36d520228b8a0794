using System;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Channel endpoint for opening, using and closing an SSH channel.
/// </summary>
internal class SshChannel : ISshStreamEx, ISshStream
{
	// channel identifier for the endpoint
	private readonly int id;

	// channel identifier for the other side
	private readonly int peerId;

	// writer used for all packets sent over this channel
	private readonly ChannelPacketWriter writer;

	private readonly SshTransport transport;

	private readonly ChannelRegistry registry;

	private readonly System.DateTime createdUtc;

	// maximum size of a single packet payload sent over this channel
	private readonly uint sendPacketSize;

	// number of bytes that may be received before sending WINDOW_ADJUST (receive window)
	private long receiveWindow;

	// number of bytes granted from the other side for sending (send window)
	private long sendWindow;

	private long bytesReceived;

	private long bytesSent;

	private StateFlags state;

	private ISshWriter channelHandler;

	// requests sent to the other side that still wait for an answer
	private readonly System.Collections.Generic.Queue<PendingReplyKind> pendingReplies;

	// terminal type and size requested by the other side
	private string terminalType;
	private int width;
	private int height;

	private readonly object syncRoot = new object();

	/// <summary>
	/// Initializes a new instance of the <see cref="SshChannel"/> class.
	/// </summary>
	/// <param name="transport">Transport the channel belongs to.</param>
	/// <param name="registry">Registry of channels.</param>
	/// <param name="openPacket">The channel open request.</param>
	/// <param name="confirmationPacket">The channel open confirmation.</param>
	/// <param name="server">Is server connected?</param>
	internal SshChannel(SshTransport transport, ChannelRegistry registry, ChannelOpenPacket openPacket, ChannelOpenConfirmationPacket confirmationPacket, bool server)
	{
		createdUtc = System.DateTime.Now.ToUniversalTime();

		// On the server side the peer's id and send window come from the confirmation packet and
		// ours from the open packet; the client side takes them the other way round.
		if (server)
		{
			peerId = confirmationPacket.SenderChannel;
			sendWindow = confirmationPacket.InitialWindowSize;
			id = openPacket.SenderChannel;
			receiveWindow = openPacket.InitialWindowSize;
			// The requested packet size is clamped to 256..32768 bytes; for example, 100 becomes
			// 256 and 65536 becomes 32768.
			sendPacketSize = System.Math.Min(32768u, System.Math.Max(confirmationPacket.MaxPacketSize, 256u));
		}
		else
		{
			peerId = openPacket.SenderChannel;
			sendWindow = openPacket.InitialWindowSize;
			id = confirmationPacket.SenderChannel;
			receiveWindow = confirmationPacket.InitialWindowSize;
			sendPacketSize = System.Math.Min(32768u, System.Math.Max(openPacket.MaxPacketSize, 256u));
		}

		this.writer = new ChannelPacketWriter(peerId);
		this.transport = transport;
		this.registry = registry;
		this.pendingReplies = new System.Collections.Generic.Queue<PendingReplyKind>();
	}

	public int LocalId
	{
		get { return id; }
	}

	public int RemoteId
	{
		get { return peerId; }
	}

	bool ISshStream.IsClosed
	{
		get { return (state & StateFlags.RemoteClosed) == StateFlags.RemoteClosed; }
	}

	int ISshStream.ChannelId
	{
		get { return id; }
	}

	string ISshStreamEx.HandlerName
	{
		get
		{
			if (channelHandler == null)
			{
				return StringLookup.GetString(27622);
			}

			return channelHandler.TransportName;
		}
	}

	ISshWriter ISshStreamEx.Handler
	{
		get { return channelHandler; }
	}

	System.DateTime ISshStreamEx.CreatedUtc
	{
		get { return createdUtc; }
	}

	long ISshStreamEx.BytesReceived
	{
		get { return bytesReceived; }
	}

	long ISshStreamEx.BytesSent
	{
		get { return bytesSent; }
	}

	string ISshStream.ClientVersion
	{
		get { return transport.ServerVersion; }
	}

	/// <summary>
	/// Closes this channel with specified exit code.
	/// </summary>
	/// <param name="exitCode">The exit code.</param>
	public void Close(int? exitCode)
	{
		lock (syncRoot)
		{
			// Close is idempotent. A second call, or a call after Abort, sends nothing, so
			// CHANNEL_CLOSE goes out at most once.
			if ((state & StateFlags.LocalClosed) == StateFlags.LocalClosed || (state & StateFlags.Aborted) == StateFlags.Aborted)
			{
				// already closed, supress
				return;
			}
			state |= StateFlags.LocalClosed;
			// The exit status request has to go out before CHANNEL_CLOSE, because nothing may be
			// sent on the channel after it.
			if (exitCode != null)
			{
				SendPacket(new ChannelRequestPacket(StringLookup.GetString(21191), exitCode.Value));
			}
			SendPacket(SshPacketType.SSH_MSG_CHANNEL_CLOSE);
		}
	}

	/// <summary>
	/// Closes output by the channel. No data can be sent afterwards.
	/// </summary>
	public void SendEof()
	{
		lock (syncRoot)
		{
			// EOF is sent at most once and never after Abort.
			if ((state & StateFlags.LocalEof) == StateFlags.LocalEof || (state & StateFlags.Aborted) == StateFlags.Aborted)
			{
				// already closed, supress
				return;
			}
			state |= StateFlags.LocalEof;
			SendPacket(SshPacketType.SSH_MSG_CHANNEL_EOF);
		}
	}

	/// <summary>
	/// Sends data to the channel.
	/// </summary>
	/// <param name="outputKind">Output kind.</param>
	/// <param name="buffer">Buffer data.</param>
	/// <param name="index">Offset in buffer.</param>
	/// <param name="length">Data length.</param>
	/// <returns>Number of written bytes.</returns>
	public int Write3(int outputKind, byte[] buffer, int index, int length)
	{
		int sentSize = 0;
		// Each pass sends at most sendPacketSize bytes and no more than the send window allows.
		// With a window of 10000, a packet size of 32768 and 50000 bytes to send, one 10000-byte
		// packet goes out and 10000 is returned.
		CoreUtilities.ValidateBufferRange(buffer, index, length);

		while (length > 0)
		{
			int requestSize;

			// The window is reserved under syncRoot but sent under the writer lock, so a
			// concurrent WINDOW_ADJUST is not blocked while a packet is on the wire.
			lock (syncRoot)
			{
				// if the channel has been aborted, report all data as sent
				if ((state & StateFlags.Aborted) == StateFlags.Aborted)
				{
					return sentSize + length;
				}

				// check output state
				if ((state & (StateFlags.Started | StateFlags.LocalEof)) != StateFlags.Started)
				{
					// Writing is only allowed after Started and before local EOF.
					throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(118609));
				}

				// no more data to send
				if (sendWindow == 0)
				{
					// A short count is returned rather than blocking; the caller has to retry
					// after the other side grants more window.
					return sentSize;
				}

				// get the number of bytes to send
				requestSize = (int)System.Math.Min(System.Math.Min((long)sendPacketSize, (long)length), sendWindow);

				// decrease the number of bytes allowed for sending
				sendWindow -= requestSize;
			}

			// One writer instance is shared by all sends on this channel, so setting its contents
			// and sending must happen under one lock.
			lock (writer)
			{
				writer.SetData(outputKind, buffer, index, requestSize);
				transport.SendPacket(writer);
			}

			sentSize += requestSize;
			bytesSent += requestSize;
			index += requestSize;
			length -= requestSize;
		}

		return sentSize;
	}

	// plain version of send, without outputKind
	public int Write4(byte[] buffer, int index, int length)
	{
		return Write3(-1, buffer, index, length);
	}

	/// <summary>
	/// Sends a packet without content.
	/// </summary>
	/// <param name="packetType">A type of packet.</param>
	private void SendPacket(SshPacketType packetType)
	{
		lock (writer)
		{
			writer.SetPacketType(packetType);
			transport.SendPacket(writer);
		}
	}

	/// <summary>
	/// Sends a channel message.
	/// </summary>
	private void SendPacket(ChannelMessageBase message)
	{
		lock (writer)
		{
			writer.SetMessage(message);
			transport.SendPacket(writer);
		}
	}

	private void DeliverData(byte[] buffer, int offset, int count)
	{
		channelHandler.Write(buffer, offset, count);
		AdjustWindow();
	}

	// sends WINDOW_ADJUST packet when the receive window drops below half of the handler's window size
	public void AdjustWindow()
	{
		// The window is topped up only when fewer than half of the handler's bytes remain. With
		// WindowSize 65536 and 20000 left, 45536 is granted and the window returns to 65536.
		uint adjust;
		lock (syncRoot)
		{
			adjust = 0;
			int allowedReceive = channelHandler.MaxPacketSize;
			// If the current window already exceeds the handler's size, no adjust is sent, which
			// keeps the subtraction non-negative.
			if (allowedReceive >= receiveWindow && receiveWindow < allowedReceive / 2)
			{
				adjust = (uint)(allowedReceive - receiveWindow);
				receiveWindow = allowedReceive;
			}

			if (adjust > 0)
			{
				this.SendPacket(new ChannelWindowAdjustPacket(adjust));
			}
		}
	}

	/// <summary>
	/// Attaches a handler to this channel and sends the matching channel request to the other side.
	/// </summary>
	/// <param name="handler">The handler.</param>
	/// <param name="cmd">Request argument.</param>
	void ISshStreamEx.AttachHandler(ISshWriter handler, string cmd)
	{
		lock (syncRoot)
		{
			// A handler can be attached only once, and only before any state flag is set.
			if (state != 0)
			{
				throw new ProtocolException(true, SshDisconnectReason.ByApplication, StringLookup.GetString(118559));
			}
			if (channelHandler != null)
			{
				throw new ProtocolException(true, SshDisconnectReason.ByApplication, StringLookup.GetString(118571));
			}

			channelHandler = handler;
		}

		// The terminal settings are passed on before Initialize so the handler sees them from the
		// start.
		channelHandler.SetTerminal(terminalType, width, height);

		var requestType = handler.TransportName;
		// A null or known request name gets the request type chosen by whether cmd is null; any
		// other handler name is sent as the argument of another request type.
		if (requestType == null || requestType == StringLookup.GetString(24211) || requestType == StringLookup.GetString(24306))
		{
			channelHandler.Attach(this, cmd);
			if (cmd == null)
			{
				requestType = StringLookup.GetString(24306);
			}
			else
			{
				requestType = StringLookup.GetString(24211);
			}
		}
		else
		{
			channelHandler.Attach(this, null);
			cmd = handler.TransportName;
			requestType = StringLookup.GetString(24242);
		}

		lock (syncRoot)
		{
			SendPacket(new ChannelRequestPacket(requestType, cmd));
			// Each request recorded here is matched in order by the next CHANNEL_SUCCESS or
			// CHANNEL_FAILURE from the other side.
			pendingReplies.Enqueue(PendingReplyKind.Pending);
		}
	}

	/// <summary>
	/// Creates a handler for a channel request of the other side and starts it.
	/// </summary>
	/// <param name="command">Command specifier.</param>
	/// <param name="subsystem">Subsystem specifier.</param>
	/// <param name="wantReply">Whether the other side wants a reply.</param>
	private bool acceptCommandRequest(string command, string subsystem, bool wantReply)
	{
		// A second command, subsystem or shell request on a started channel is refused, which
		// answers FAILURE only when the other side asked for a reply.
		lock (syncRoot)
		{
			if (state != 0)
			{
				return false;
			}
			if (channelHandler != null)
			{
				return false;
			}
		}

		bool started = false;
		string error;
		try
		{
			channelHandler = registry.CreateHandler(command, subsystem, out error);
			if (channelHandler != null)
			{
				channelHandler.SetTerminal(terminalType, width, height);
				channelHandler.Attach(this, subsystem);
				started = true;
			}
		}
		catch (Exception e)
		{
			// An exception from handler creation is turned into a logged failure reply instead of
			// passing up to the transport.
			error = e.ToString();
		}

		if (!started)
		{
			transport.LogFormat(LogLevel.Error, StringLookup.GetString(118730), new object[] { command, subsystem == null ? "" : StringLookup.GetString(27109), subsystem, error });
			if (wantReply)
			{
				SendPacket(SshPacketType.SSH_MSG_CHANNEL_FAILURE);
			}
			return false;
		}

		// Started is set before Start and AdjustWindow, so data arriving right after the first
		// window grant is accepted.
		lock (syncRoot)
		{
			state |= StateFlags.Started;
			channelHandler.Start();
			AdjustWindow();

			if (wantReply)
			{
				SendPacket(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
			}
		}

		return true;
	}

	/// <summary>
	/// Sets the handler of this channel and starts it.
	/// </summary>
	/// <param name="handler">The handler.</param>
	internal bool TrySetHandler(ISshWriter handler)
	{
		if (handler == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(24242));
		}
		lock (syncRoot)
		{
			if (state != 0)
			{
				return false;
			}
			if (channelHandler != null)
			{
				return false;
			}
		}

		// The handler is assigned outside the lock; the checks above and this assignment are not
		// atomic.
		channelHandler = handler;

		lock (syncRoot)
		{
			state |= StateFlags.Started;
			channelHandler.Start();
			AdjustWindow();
		}

		return true;
	}

	internal void ProcessMessage(SshPacketType packetType, BinaryBuffer buffer)
	{
		// Once the channel is aborted, any further packet for it is a protocol error.
		if ((state & StateFlags.Aborted) == StateFlags.Aborted)
		{
			throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(118678));
		}

		switch (packetType)
		{
			case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
				{
					// read WINDOW_ADJUST command
					uint bytesToAdd = buffer.ReadUInt32BigEndian();
					lock (syncRoot)
					{
						// grant additional send window
						sendWindow += bytesToAdd;
						// The peer may not grant a window beyond 2^32-1 in total; sendWindow is a
						// long so this sum cannot wrap before the check.
						if (sendWindow > uint.MaxValue)
						{
							// uint32 overflow
							throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(118694));
						}
					}

					return;
				}
			case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
			case SshPacketType.SSH_MSG_CHANNEL_DATA:
				{
					if (packetType == SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA)
					{
						// skip the extended data type
						buffer.ReadInt32BigEndian();
					}

					// read length of data being sent
					int length = buffer.ReadInt32BigEndian();
					// Empty data packets are ignored, even before the channel is started.
					if (length == 0)
					{
						return;
					}

					lock (syncRoot)
					{
						// verify that the channel accepts data
						if ((state & (StateFlags.Started | StateFlags.RemoteEof)) != StateFlags.Started)
						{
							throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116809));
						}

						// verify that the other side does not send more than the window allows
						if (length < 0 || length > receiveWindow)
						{
							throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116763));
						}

						receiveWindow -= length;
						bytesReceived += length;
					}

					// pass the data to the handler
					this.DeliverData(buffer.GetBuffer(), buffer.Position2, length);

					// The buffer is advanced only after delivery, because DeliverData reads from
					// the current position.
					buffer.Advance(length);

					return;
				}
			case SshPacketType.SSH_MSG_CHANNEL_EOF:
				// mark as EOF received
				lock (syncRoot)
				{
					if ((state & StateFlags.RemoteEof) == StateFlags.RemoteEof)
					{
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116770));
					}
					state |= StateFlags.RemoteEof;

					// An EOF on a channel with no handler ends the channel from our side as well.
					if (channelHandler == null)
					{
						// no handler has been started yet, so close the channel
						this.Close(null);
						return;
					}
				}

				channelHandler.CloseInput();
				return;
			case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
				// mark as closed by the other side
				lock (syncRoot)
				{
					// A repeated CLOSE from the other side is a protocol error.
					if ((state & StateFlags.RemoteClosed) == StateFlags.RemoteClosed)
					{
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116770));
					}
					state |= StateFlags.RemoteClosed;
					if (channelHandler == null)
					{
						return;
					}
				}

				channelHandler.Close();
				return;
			case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
				{
					var request = new ChannelRequestPacket(buffer);
					transport.LogFormat(LogLevel.Debug, StringLookup.GetString(116981), new object[] { request.RequestType, request.Argument });

					// action specified by the other side
					string requestType = request.RequestType;
					if (requestType == StringLookup.GetString(24306))
					{
						if (acceptCommandRequest(null, null, request.WantReply))
						{
							return;
						}
					}
					else if (requestType == StringLookup.GetString(24211))
					{
						if (acceptCommandRequest(null, request.Argument, request.WantReply))
						{
							return;
						}
					}
					else if (requestType == StringLookup.GetString(24242))
					{
						if (acceptCommandRequest(request.Argument, null, request.WantReply))
						{
							return;
						}
					}
					else if (requestType == StringLookup.GetString(24148))
					{
						// requesting a terminal
						if (channelHandler == null)
						{
							terminalType = request.Argument;
							width = request.Columns;
							height = request.Rows;
							if (request.WantReply)
							{
								SendPacket(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
							}

							return;
						}
					}
					else if (requestType == StringLookup.GetString(24127))
					{
						// changing the terminal size
						if (terminalType != null)
						{
							width = request.Columns;
							height = request.Rows;
							if (channelHandler != null)
							{
								channelHandler.SetTerminal(terminalType, width, height);
							}
							if (request.WantReply)
							{
								SendPacket(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
							}

							return;
						}
					}

					// Unknown or refused requests get FAILURE, but only when a reply was asked
					// for.
					if (request.WantReply)
					{
						SendPacket(SshPacketType.SSH_MSG_CHANNEL_FAILURE);
					}
				}

				return;
			case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
			case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
				{
					var reply = PendingReplyKind.None;
					lock (syncRoot)
					{
						if (pendingReplies.Count > 0)
						{
							reply = pendingReplies.Dequeue();
						}
					}

					// A reply with no matching pending request is a protocol error.
					if (reply != PendingReplyKind.Pending)
					{
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
					}

					if (packetType == SshPacketType.SSH_MSG_CHANNEL_SUCCESS)
					{
						// remote succeeded; start the handler
						lock (syncRoot)
						{
							state |= StateFlags.Started;
						}
						channelHandler.Start();
						AdjustWindow();
					}
					else
					{
						// remote end failed to accept our request
						channelHandler.Close();
					}
					return;
				}
			default:
				throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116907));
		}
	}

	internal void Abort()
	{
		lock (syncRoot)
		{
			state |= StateFlags.Aborted;
			if (channelHandler == null)
			{
				return;
			}
		}

		channelHandler.Close();
	}

	/// <summary>
	/// Writes all packets sent over the channel.
	/// </summary>
	private class ChannelPacketWriter : ChannelPacket
	{
		private readonly int recipientChannel;
		private ChannelMessageBase message;
		private int dataType;
		private byte[] data;
		private int dataOffset;
		private int dataCount;

		public ChannelPacketWriter(int recipientChannel) : base(default(SshPacketType))
		{
			this.recipientChannel = recipientChannel;
		}

		/// <summary>
		/// Every payload starts with the recipient channel id. An extended type code is written
		/// only when the type is not -1.
		/// </summary>
		protected override void WritePayload(BinaryBuffer buffer)
		{
			buffer.WriteInt32BigEndian(recipientChannel);

			if (message != null)
			{
				message.WriteBody(buffer);
				return;
			}

			if (data == null)
			{
				return;
			}

			if (dataType != -1)
			{
				buffer.WriteInt32BigEndian(dataType);
			}

			buffer.WriteBlock(data, dataOffset, dataCount);
		}

		public void SetMessage(ChannelMessageBase channelMessage)
		{
			message = channelMessage;
			data = null;
			PacketType = channelMessage.MessageType;
		}

		public void SetPacketType(SshPacketType packetType)
		{
			message = null;
			data = null;
			PacketType = packetType;
		}

		public void SetData(int type, byte[] buffer, int offset, int count)
		{
			CoreUtilities.ValidateBufferRange(buffer, offset, count);
			message = null;
			dataType = type;
			data = buffer;
			dataOffset = offset;
			dataCount = count;

			// A type of -1 means plain CHANNEL_DATA; any other value is sent as the extended data
			// type.
			if (type == -1)
			{
				PacketType = SshPacketType.SSH_MSG_CHANNEL_DATA;
			}
			else
			{
				PacketType = SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA;
			}
		}

		public override bool WantsReply
		{
			// Only a channel request can report that no reply is wanted; all other packets report
			// true.
			get
			{
				if (message == null)
				{
					return true;
				}

				ChannelRequestPacket request = message as ChannelRequestPacket;
				if (request == null)
				{
					return true;
				}

				return request.WantReply;
			}
		}
	}

	[Flags]
	private enum StateFlags
	{
		Started = 1,
		LocalEof = 2,
		RemoteEof = 4,
		LocalClosed = 8,
		RemoteClosed = 16,
		Aborted = 32,
	}

	private enum PendingReplyKind
	{
		None = 0,
		Pending = 1,
	}
}
