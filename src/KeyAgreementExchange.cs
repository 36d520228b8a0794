/*
 * Performs a single-message elliptic-curve key agreement for the server. A fresh key pair is
 * generated on the named curve and the shared secret is derived from the client's exchange value.
 * The exchange hash is signed with the host key and sent back in the reply, so ProcessMessage
 * always returns false after one message. Initialize from KeyExchangeBase must run first to supply
 * the hash and transcript.
 */
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;

internal class KeyAgreementExchange : KeyExchangeBase
{
	private readonly IAlgorithmRegistry registry;

	protected readonly SshSession transport;

	protected readonly IKeyMaterial keyProvider;

	private readonly string curveName;

	private readonly int keySize;

	private byte[] sharedSecret;

	private byte[] exchangeHash;

	public override byte[] SharedSecret => sharedSecret;

	public override byte[] ExchangeHash => exchangeHash;

	public KeyAgreementExchange(SshSession session, IAlgorithmRegistry registry, IKeyMaterial keyProvider, string curveName, int keySize)
	{
		transport = session;
		this.registry = registry;
		this.keyProvider = keyProvider;
		this.curveName = curveName;
		this.keySize = keySize;
	}

	public override bool ProcessMessage(SshPacketType packetType, BinaryBuffer buffer)
	{
		KexDhInitPacket2 initPacket = new KexDhInitPacket2(buffer);
		ComputeSecret(initPacket, out var clientValue, out var serverValue);
		byte[] hostKey = keyProvider.GetPublicKeyBlob();
		ComputeExchangeHash(hostKey, clientValue, serverValue);
		byte[] signature = keyProvider.SignData(ExchangeHash);
		KexDhReplyPacket2 value = new KexDhReplyPacket2(hostKey, serverValue, signature);
		transport.SendPacket(value);
		return false;
	}

	protected void ComputeSecret(KexDhInitPacket2 initPacket, out byte[] clientValue, out byte[] serverValue)
	{
		using (DiffieHellmanHelper helper = new DiffieHellmanHelper())
		{
			helper.GenerateKeyByCurve((AsymmetricKeyAlgorithmId)6, curveName);
			clientValue = initPacket.GetExchangeValue();
			serverValue = helper.ExportPublicKeyData();
			sharedSecret = helper.DecryptRequired(clientValue);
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
		// Unlike the finite-field exchange, both exchange values are hashed as plain blocks; only
		// the shared secret is written as an encoded integer.
		data.WriteBlock(clientValue);
		data.WriteBlock(serverValue);
		data.WriteEncodedBytes(sharedSecret);
		exchangeHash = Hash.ComputeHash(data.ToArray());
	}
}
