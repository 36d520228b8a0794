/*
 * Dispatches incoming connection-layer packets for a channel registry. Global requests are
 * refused. Channel-open requests are either accepted at once, handed to OpenHandler for a deferred
 * open, or refused. Per-channel messages are routed by recipient channel id to the registered
 * SshChannel. Success, failure and open-confirmation replies are treated as protocol errors.
 * Initialize must run before any packet is handled, because every reply goes through the stored
 * transport.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelPacketHandler : ChannelRegistry
{
	private SshTransport transport;

	public ChannelPacketHandler(ISshKeyStore keyStore) : base(keyStore)
	{
	}

	protected internal override void Initialize(SshTransport transport)
	{
		base.Initialize(transport);
		// Kept as well as passed to the base, because replies, confirmations and open failures are
		// all sent through this field.
		this.transport = transport;
	}

	protected internal override void HandlePacket(SshPacketType packetType, BinaryBuffer buffer)
	{
		switch (packetType)
		{
		case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
		{
			GlobalRequestPacket request = new GlobalRequestPacket(buffer);
			// Global requests are never granted: a failure is sent only when the peer asked for a
			// reply, otherwise the request is dropped without an answer.
			if (request.WantReply)
			{
				RequestFailurePacket value = new RequestFailurePacket();
				transport.SendPacket(value);
			}
			return;
		}
		case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
		case SshPacketType.SSH_MSG_REQUEST_FAILURE:
		case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
		case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
			throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
		case SshPacketType.SSH_MSG_CHANNEL_OPEN:
		{
			ChannelOpenPacket openRequest = new ChannelOpenPacket(buffer);
			string text = openRequest.ChannelType;
			// The first matching type is accepted immediately and the second goes through
			// OpenForwardedChannel. Any other type is answered with an UnknownChannelType failure
			// rather than an exception.
			if (text == StringLookup.GetString(21044))
			{
				AcceptChannel(openRequest);
			}
			else if (text == StringLookup.GetString(21212))
			{
				OpenForwardedChannel(openRequest);
			}
			else
			{
				SendOpenFailure(openRequest, ChannelOpenFailureReason.UnknownChannelType, StringLookup.GetString(117019));
			}
			return;
		}
		case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
		case SshPacketType.SSH_MSG_CHANNEL_DATA:
		case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
		case SshPacketType.SSH_MSG_CHANNEL_EOF:
		case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
		case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
		case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
		case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
		{
			int channelId;
			try
			{
				// The recipient channel id is the first field of each of these messages; a read
				// failure becomes a non-protocol ProtocolException wrapping the original error.
				channelId = buffer.ReadInt32BigEndian();
			}
			catch (Exception innerException)
			{
				throw new ProtocolException(isProtocolError: false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), innerException);
			}
			SshChannel channel = GetChannel(channelId);
			channel.ProcessMessage(packetType, buffer);
			// The channel processes CLOSE first and is unregistered afterwards, so its id is
			// released only after the channel has handled the message.
			if (packetType == SshPacketType.SSH_MSG_CHANNEL_CLOSE)
			{
				UnregisterChannel(channelId);
			}
			return;
		}
		default:
			throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116907));
		}
	}

	private void OpenForwardedChannel(ChannelOpenPacket request)
	{
		ChannelOpenState state = new ChannelOpenState();
		state.Request = request;
		state.Handler = this;
		// A false return means no open is attempted, so the peer gets AdministrativelyProhibited
		// at once; otherwise the outcome arrives later through OnOpenCompleted.
		if (!OpenHandler(state.Request.Host, state.Request.Port, state.OnOpenCompleted))
		{
			SendOpenFailure(state.Request, ChannelOpenFailureReason.AdministrativelyProhibited, StringLookup.GetString(117029));
		}
	}

	private SshChannel AcceptChannel(ChannelOpenPacket request)
	{
		int channelId = AllocateChannelId();
		// Becomes true only after the confirmation was sent, so if building, registering or
		// sending throws, the finally block releases the allocated id again.
		bool registered = false;
		try
		{
			// Echoes the peer's sender channel and carries the newly allocated id; the last
			// argument is 1 on the server side and 0 otherwise.
			ChannelOpenConfirmationPacket confirmation = new ChannelOpenConfirmationPacket(request.SenderChannel, channelId, transport.ServerSide ? 1u : 0u);
			SshChannel channel = new SshChannel(transport, this, request, confirmation, server: false);
			RegisterChannel(channelId, channel);
			transport.SendPacket(confirmation);
			registered = true;
			return channel;
		}
		finally
		{
			if (!registered)
			{
				UnregisterChannel(channelId);
			}
		}
	}

	private void SendOpenFailure(ChannelOpenPacket request, ChannelOpenFailureReason reason, string message)
	{
		ChannelOpenFailurePacket value = new ChannelOpenFailurePacket(request.SenderChannel, reason, message);
		transport.SendPacket(value);
	}

	private sealed class ChannelOpenState
	{
		public ChannelPacketHandler Handler;

		public ChannelOpenPacket Request;

		public void OnOpenCompleted(ISshWriter writer)
		{
			// A null writer means the open failed and the peer gets ConnectFailed; otherwise the
			// channel is confirmed first, then attached to the writer, which also becomes its
			// handler.
			if (writer != null)
			{
				SshChannel channel = Handler.AcceptChannel(Request);
				writer.Attach(channel, null);
				channel.TrySetHandler(writer);
			}
			else
			{
				Handler.SendOpenFailure(Request, ChannelOpenFailureReason.ConnectFailed, StringLookup.GetString(117029));
			}
		}
	}
}
