/*
 * Negotiates a Diffie-Hellman group with the server and then runs the exchange over it. It first
 * requests a group size: a single preferred size for servers flagged as needing the workaround,
 * otherwise a min/preferred/max range. It then reads the prime and generator, rejects a group
 * smaller than the configured minimum, swaps public values and derives the shared secret into a
 * KeyStream. The exchange hash repeats exactly the size fields that were sent, so the request
 * branch and the hash layout must stay in step.
 */
using System;
using System.IO;
using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class DiffieHellmanKeyExchange2 : KeyExchange
{
	private readonly HashingAlgorithmId hashAlgorithm;

	public DiffieHellmanKeyExchange2(string hostKeyAlgorithm, HashingAlgorithmId hashAlgorithm)
		: base(hostKeyAlgorithm)
	{
		this.hashAlgorithm = hashAlgorithm;
	}

	public override void ProcessKeyExchange(SshSession2 session, byte[] clientVersion, byte[] serverVersion, byte[] clientInit, byte[] serverInit, out IDerivedTransform transform, out byte[] exchangeHash, out SshPublicKey hostKey)
	{
		// Decided once and reused when building the hash, since the legacy request carries only
		// one size field.
		bool legacyRequest = session.Algorithms.ShouldApplyServerWorkaround(session.ServerVersion, session.ServerInfo);
		int minimumSize = session.Algorithms.ReceiveBufferSize;
		int min;
		int preferred;
		int max;
		if (legacyRequest)
		{
			session.LogMessage(LogLevel.Debug, StringLookup.GetString(9609));
			// In the legacy form all three sizes equal the configured minimum, though only
			// preferred is sent.
			max = minimumSize;
			preferred = minimumSize;
			min = minimumSize;
			DhInitMessage packet = new DhInitMessage(preferred);
			session.SendPacket(packet, true);
		}
		else
		{
			session.LogMessage(LogLevel.Debug, StringLookup.GetString(9643));
			// Example: a minimum of 1024 asks for 1024/2048/4096, while a minimum of 3072 asks for
			// 3072/3072/4096, because preferred and max never drop below the minimum.
			min = minimumSize;
			preferred = Math.Max(2048, minimumSize);
			max = Math.Max(4096, minimumSize);
			DhGexRequestMessage packet = new DhGexRequestMessage(min, preferred, max);
			session.SendPacket(packet, true);
		}
		byte[] payload = session.ReadPacket(PacketQueue.None);
		DhReplyMessage group = new DhReplyMessage(payload, 0, payload.Length, TextEncodings.AsciiEncoding);
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(9819));
		// The first field of the group reply is taken as the prime and the second as the
		// generator.
		byte[] prime = group.GetHostKey();
		byte[] generator = group.GetSignature();
		byte[] clientPublic;
		byte[] serverHostKey;
		byte[] signature;
		byte[] serverPublic;
		using (DiffieHellmanHelper helper = new DiffieHellmanHelper())
		{
			DiffieHellmanParameters parameters = default(DiffieHellmanParameters);
			parameters.G = generator;
			parameters.P = prime;
			helper.ImportDiffieHellman(parameters);
			int keySize = helper.KeySize;
			session.LogFormat(LogLevel.Debug, StringLookup.GetString(9802), new object[]
			{
				keySize,
				minimumSize
			});
			// A server-chosen group below the configured minimum ends the exchange with a protocol
			// error before any public value is sent.
			if (keySize < minimumSize)
			{
				throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(9728));
			}
			clientPublic = PrependZeroIfHighBit(helper.ExportPublicKeyData());
			KeyExchangeGexRequestMessage init = new KeyExchangeGexRequestMessage(clientPublic);
			session.SendPacket(init, true);
			payload = session.ReadPacket(PacketQueue.None);
			KeyDerivation reply = new KeyDerivation(payload, 0, payload.Length, TextEncodings.AsciiEncoding);
			signature = reply.GetSignatureBlob();
			serverHostKey = reply.GetHostKey();
			serverPublic = reply.GetSignature();
			// The client's public value and the secret both get a leading zero when their top bit
			// is set, matching what is written to the hash.
			byte[] sharedSecret = PrependZeroIfHighBit(helper.DecryptRequired(serverPublic));
			transform = new KeyStream(this.hashAlgorithm, sharedSecret);
		}
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(9982));
		MemoryStream stream = new MemoryStream();
		WriteLengthPrefixed(stream, clientVersion);
		WriteLengthPrefixed(stream, serverVersion);
		WriteLengthPrefixed(stream, clientInit);
		WriteLengthPrefixed(stream, serverInit);
		WriteLengthPrefixed(stream, serverHostKey);
		// min and max are hashed only when the range request was sent; preferred is hashed in both
		// forms.
		if (!legacyRequest)
		{
			WriteUInt32(stream, min);
		}
		WriteUInt32(stream, preferred);
		if (!legacyRequest)
		{
			WriteUInt32(stream, max);
		}
		// The group parameters are hashed as received, without the zero padding applied to the
		// public values.
		WriteLengthPrefixed(stream, prime);
		WriteLengthPrefixed(stream, generator);
		WriteLengthPrefixed(stream, clientPublic);
		WriteLengthPrefixed(stream, serverPublic);
		// KeyStream places the length-prefixed shared secret after this data before hashing.
		exchangeHash = transform.ComputeHash(stream.ToArray(), null);
		SshException ex = this.VerifySignature(serverHostKey, exchangeHash, signature, out hostKey);
		if (ex != null)
		{
			throw ex;
		}
	}
}
