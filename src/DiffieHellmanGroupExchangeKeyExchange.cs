/*
 * Runs a Diffie-Hellman key exchange over a fixed group chosen locally from groupSize. The client
 * sends its public value, then reads one reply carrying the server host key, the server's public
 * value and a signature, and derives the shared secret. The secret goes into a KeyStream, which
 * hashes the length-prefixed versions, init payloads, host key and both public values into the
 * exchange hash. The host-key signature over that hash is checked before returning.
 */
using System.IO;
using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class DiffieHellmanGroupExchangeKeyExchange : KeyExchange
{
	private readonly int groupSize;

	private readonly HashingAlgorithmId hashAlgorithm;

	public DiffieHellmanGroupExchangeKeyExchange(int groupSize, string hostKeyAlgorithm, HashingAlgorithmId hashAlgorithm)
		: base(hostKeyAlgorithm)
	{
		this.groupSize = groupSize;
		this.hashAlgorithm = hashAlgorithm;
	}

	public override void ProcessKeyExchange(SshSession2 session, byte[] clientVersion, byte[] serverVersion, byte[] clientInit, byte[] serverInit, out IDerivedTransform transform, out byte[] exchangeHash, out SshPublicKey hostKey)
	{
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(9819));
		byte[] signature;
		byte[] serverHostKey;
		byte[] clientPublic;
		byte[] serverPublic;
		using (DiffieHellmanHelper helper = new DiffieHellmanHelper())
		{
			// No group is negotiated with the server; the parameters come solely from the
			// configured group size.
			DiffieHellmanParameters parameters = DiffieHellmanHelper.GetDiffieHellmanParameters(this.groupSize);
			helper.ImportDiffieHellman(parameters);
			// The configured minimum is only logged here, next to the actual key size; nothing is
			// rejected for being smaller.
			int minimumSize = session.Algorithms.ReceiveBufferSize;
			int keySize = helper.KeySize;
			session.LogFormat(LogLevel.Debug, StringLookup.GetString(9960), new object[]
			{
				keySize,
				minimumSize
			});
			// A leading zero keeps a public value whose first byte has its top bit set from
			// reading as negative. The same padded bytes go into both the packet and the exchange
			// hash.
			clientPublic = PrependZeroIfHighBit(helper.ExportPublicKeyData());
			KeyExchangePayloadMessage init = new KeyExchangePayloadMessage(clientPublic);
			session.SendPacket(init, true);
			byte[] payload = session.ReadPacket(PacketQueue.None);
			KeyExchangeReplyMessage reply = new KeyExchangeReplyMessage(payload, 0, payload.Length, TextEncodings.AsciiEncoding);
			signature = reply.GetSignatureBlob();
			serverHostKey = reply.GetHostKey();
			serverPublic = reply.GetSignature();
			// The shared secret is padded the same way before KeyStream length-prefixes and hashes
			// it.
			byte[] sharedSecret = PrependZeroIfHighBit(helper.DecryptRequired(serverPublic));
			transform = new KeyStream(this.hashAlgorithm, sharedSecret);
		}
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(9982));
		// The field order here is part of the exchange hash; changing or reordering any entry
		// changes the hash and makes the signature check fail.
		MemoryStream stream = new MemoryStream();
		WriteLengthPrefixed(stream, clientVersion);
		WriteLengthPrefixed(stream, serverVersion);
		WriteLengthPrefixed(stream, clientInit);
		WriteLengthPrefixed(stream, serverInit);
		WriteLengthPrefixed(stream, serverHostKey);
		WriteLengthPrefixed(stream, clientPublic);
		WriteLengthPrefixed(stream, serverPublic);
		exchangeHash = transform.ComputeHash(stream.ToArray(), null);
		// A bad signature comes back as an exception object rather than being thrown, so it is
		// thrown here. An algorithm mismatch already throws inside VerifySignature.
		SshException ex = this.VerifySignature(serverHostKey, exchangeHash, signature, out hostKey);
		if (ex != null)
		{
			throw ex;
		}
	}
}
