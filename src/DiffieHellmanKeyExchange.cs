/*
 * Runs the server side of a finite-field Diffie-Hellman key exchange, either with a fixed group
 * chosen by id or with group exchange, where the group is picked from the client's requested size
 * range. In group-exchange mode the first message selects and sends the group, and the next
 * carries the client's public value; in fixed mode that value comes in the first message. The
 * shared secret and the exchange hash are then computed, the hash is signed with the host key, and
 * one reply is sent. KeyExchangeBase.Initialize must have supplied the hash and transcript first.
 */
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;

internal class DiffieHellmanKeyExchange : KeyExchangeBase
{
	private readonly bool isGroupExchange;

	private readonly IAlgorithmRegistry registry;

	protected readonly SshSession Transport;

	protected readonly IKeyMaterial KeyProvider;

	/// <summary>
	/// Rises from 0 to 1 once the group has been sent, which moves later messages on to the
	/// exchange step.
	/// </summary>
	private int step;

	private DiffieHellmanParameters parameters;

	private byte[] sharedSecret;

	private byte[] exchangeHash;

	private KexDhGexSizesPacket groupSizes;

	public override byte[] SharedSecret => sharedSecret;

	public override byte[] ExchangeHash => exchangeHash;

	public DiffieHellmanKeyExchange(SshSession session, IAlgorithmRegistry registry, IKeyMaterial keyProvider, int groupId)
		: this(session, registry, keyProvider)
	{
		// The chained constructor turned group-exchange mode on, so this one switches it off and
		// fixes the parameters from the group id.
		isGroupExchange = false;
		parameters = DiffieHellmanHelper.GetDiffieHellmanParameters(groupId);
	}

	public DiffieHellmanKeyExchange(SshSession session, IAlgorithmRegistry registry, IKeyMaterial keyProvider)
	{
		isGroupExchange = true;
		Transport = session;
		this.registry = registry;
		KeyProvider = keyProvider;
	}

	public override bool ProcessMessage(SshPacketType packetType, BinaryBuffer buffer)
	{
		if (step == 0 && isGroupExchange)
		{
			SshPacketType replyType;
			switch (packetType)
			{
			case SshPacketType.SSH_MSG_KEXDH_INIT:
			case SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST:
				replyType = SshPacketType.SSH_MSG_KEXDH_REPLY;
				break;
			case SshPacketType.SSH_MSG_KEXGSS_GROUPREQ:
				replyType = SshPacketType.SSH_MSG_KEXGSS_GROUP;
				break;
			default:
				throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
			}
			groupSizes = new KexDhGexSizesPacket(buffer, packetType);
			int[] sizes = registry.GetGroupSizes();
			int preferredSize = groupSizes.PreferredSize;
			int selectedSize = 0;
			// Keeps the last registry size inside MinSize..MaxSize and stops at the first one that
			// reaches the preferred size. With sizes 1024, 2048, 4096, a range of 1024..8192 and a
			// preference of 3072, 1024 and 2048 are taken in turn and 4096 ends the loop; with a
			// maximum of 2048 the result is 2048.
			for (int i = 0; i < sizes.Length; i++)
			{
				int size = sizes[i];
				if (groupSizes.MinSize <= size && size <= groupSizes.MaxSize)
				{
					selectedSize = size;
					if (selectedSize >= preferredSize)
					{
						break;
					}
				}
			}
			// Zero means no registry size fitted the range; like missing parameters, it ends the
			// exchange with a protocol error.
			if (selectedSize == 0 || !registry.TryGetGroupParameters(selectedSize, out parameters))
			{
				throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(117182));
			}
			BigIntegerPairPacket groupPacket = new BigIntegerPairPacket(parameters.P, parameters.G, replyType);
			Transport.SendPacket(groupPacket);
			step++;
			// True tells the caller more key-exchange messages are expected; the false at the end
			// marks the exchange as finished.
			return true;
		}
		KexDhPacketBase initPacket;
		if (isGroupExchange)
		{
			if (packetType != SshPacketType.SSH_MSG_KEX_DH_GEX_INIT)
			{
				throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
			}
			initPacket = new KexDhGexInitPacket(buffer);
		}
		else
		{
			if (packetType != SshPacketType.SSH_MSG_KEXDH_INIT)
			{
				throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
			}
			initPacket = new KexDhInitPacket(buffer);
		}
		ComputeSecret(initPacket, out var clientValue, out var serverValue);
		byte[] hostKey = KeyProvider.GetPublicKeyBlob();
		ComputeExchangeHash(hostKey, clientValue, serverValue);
		byte[] signature = KeyProvider.SignData(ExchangeHash);
		KexDhReplyBase reply;
		if (isGroupExchange)
		{
			reply = new KexDhGexReplyPacket(hostKey, serverValue, signature);
		}
		else
		{
			reply = new KexDhReplyPacket(hostKey, serverValue, signature);
		}
		Transport.SendPacket(reply);
		return false;
	}

	protected void ComputeSecret(KexDhPacketBase initPacket, out byte[] clientValue, out byte[] serverValue)
	{
		using (DiffieHellmanHelper helper = new DiffieHellmanHelper())
		{
			helper.ImportDiffieHellman(parameters);
			clientValue = initPacket.Payload;
			sharedSecret = helper.DecryptRequired(clientValue);
			serverValue = helper.ExportPublicKeyData();
		}
	}

	protected void ComputeExchangeHash(byte[] hostKey, byte[] clientValue, byte[] serverValue)
	{
		BinaryBuffer data = new BinaryBuffer();
		data.WriteBlock(ClientIdentity);
		data.WriteBlock(ServerIdentity);
		data.WriteBlock(ClientKexInit);
		data.WriteBlock(ServerKexInit);
		data.WriteBlock(hostKey);
		if (isGroupExchange)
		{
			// For a size request of the IsKexDhInit kind only the preferred size is hashed;
			// otherwise min, preferred and max are hashed in that order.
			if (!groupSizes.IsKexDhInit)
			{
				data.WriteInt32BigEndian(groupSizes.MinSize);
			}
			data.WriteInt32BigEndian(groupSizes.PreferredSize);
			if (!groupSizes.IsKexDhInit)
			{
				data.WriteInt32BigEndian(groupSizes.MaxSize);
			}
			data.WriteEncodedBytes(parameters.P);
			data.WriteEncodedBytes(parameters.G);
		}
		data.WriteEncodedBytes(clientValue);
		data.WriteEncodedBytes(serverValue);
		data.WriteEncodedBytes(sharedSecret);
		// This hash is what the host key signs in ProcessMessage, and what the manager reads
		// through ExchangeHash for key derivation.
		exchangeHash = Hash.ComputeHash(data.ToArray());
	}
}
