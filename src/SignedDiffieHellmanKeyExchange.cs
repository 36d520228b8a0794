/*
 * Extends the Diffie-Hellman exchange with a security-context handshake. INIT supplies the
 * client's public value and first token, CONTINUE messages carry further tokens, and a group
 * request is passed to the base class. While the context is unfinished, its reply token is sent
 * back and ProcessMessage returns true. Once it finishes, the exchange hash is computed with an
 * empty host key and signed by the context. The reply carries the server value, that signature and
 * the last token, and false ends the exchange.
 */
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

internal class SignedDiffieHellmanKeyExchange : DiffieHellmanKeyExchange
{
	private byte[] clientValue;

	private byte[] serverValue;

	private byte[] hostKey;

	private SspiContext context;

	public SignedDiffieHellmanKeyExchange(SshSession session, ConfigHolder config, IAlgorithmRegistry registry, IKeyMaterial keyProvider, int groupId)
		: base(session, registry, keyProvider, groupId)
	{
		context = config.GetSettings();
	}

	public SignedDiffieHellmanKeyExchange(SshSession session, ConfigHolder config, IAlgorithmRegistry registry, IKeyMaterial keyProvider)
		: base(session, registry, keyProvider)
	{
		context = config.GetSettings();
	}

	public override bool ProcessMessage(SshPacketType packetType, BinaryBuffer buffer)
	{
		try
		{
			byte[] token;
			bool completed;
			switch (packetType)
			{
			case SshPacketType.SSH_MSG_KEXGSS_INIT:
			{
				// A second INIT is refused, since the exchange values are already set.
				if (clientValue != null || serverValue != null)
				{
					throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
				}
				hostKey = new byte[0];
				KexDhInitExtendedPacket initPacket = new KexDhInitExtendedPacket(buffer);
				ComputeSecret(initPacket, out clientValue, out serverValue);
				token = context.GetNextToken(initPacket.ExtraData, out completed);
				break;
			}
			case SshPacketType.SSH_MSG_KEXGSS_CONTINUE:
			{
				// CONTINUE before INIT is a protocol error.
				if (clientValue == null || serverValue == null || hostKey == null)
				{
					throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
				}
				KexDhReplyBlobPacket continuePacket = new KexDhReplyBlobPacket(buffer);
				token = context.GetNextToken(continuePacket.PayloadBlob, out completed);
				break;
			}
			case SshPacketType.SSH_MSG_KEXGSS_GROUPREQ:
				return base.ProcessMessage(packetType, buffer);
			default:
				throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
			}
			ChannelPacket reply;
			if (completed)
			{
				ComputeExchangeHash(hostKey, clientValue, serverValue);
				byte[] signature = context.SignMessage(ExchangeHash);
				reply = new KexDhGexInitSignedPacket(serverValue, signature, token);
			}
			else
			{
				reply = new KexDhReplyBlobPacket(token);
			}
			Transport.SendPacket(reply);
			return !completed;
		}
		catch (NativeErrorException ex)
		{
			string text = StringLookup.GetString(117337);
			Transport.LogFormat(LogLevel.Error, StringLookup.GetString(115589), new object[2] { text, ex });
			Transport.SendPacket(new KexDhGexRequestPacket(0, 0, text));
			throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ByApplication, text);
		}
	}
}
