/*
 * Runs an elliptic-curve Diffie-Hellman exchange on the named curve. It sends a fresh public
 * point, reads the server's host key, public point and signature, and builds the exchange hash
 * from the length-prefixed handshake fields. When the raw shared secret can be extracted, it is
 * hashed through a KeyStream. Otherwise a KeyAgreement is wrapped in an AgreementKeyStream, which
 * cannot see the secret's bytes and so tries two length encodings until the host-key signature
 * verifies.
 */
using System.IO;
using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class EllipticCurveKeyExchange : KeyExchange
{
	private readonly string curveName;

	private readonly HashingAlgorithmId hashAlgorithm;

	private readonly int keySize;

	public EllipticCurveKeyExchange(string hostKeyAlgorithm, string curveName, HashingAlgorithmId hashAlgorithm, int keySize)
		: base(hostKeyAlgorithm)
	{
		this.curveName = curveName;
		this.hashAlgorithm = hashAlgorithm;
		this.keySize = keySize;
	}

	public override void ProcessKeyExchange(SshSession2 session, byte[] clientVersion, byte[] serverVersion, byte[] clientInit, byte[] serverInit, out IDerivedTransform transform, out byte[] exchangeHash, out SshPublicKey hostKey)
	{
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(9819));
		// Not in a using block: the helper is either handed to AgreementKeyStream, which disposes
		// it, or disposed right after the raw secret is taken.
		DiffieHellmanHelper helper = new DiffieHellmanHelper();
		helper.GenerateKeyImpl(AsymmetricKeyAlgorithmId.ECDH, this.curveName, 0);
		byte[] clientPublic = helper.ExportPublicKeyData();
		KeyExchangeInitMessage2 init = new KeyExchangeInitMessage2(clientPublic);
		session.SendPacket(init, true);
		byte[] payload = session.ReadPacket(PacketQueue.None);
		KeyExchangeReplyMessage2 reply = new KeyExchangeReplyMessage2(payload, 0, payload.Length, TextEncodings.AsciiEncoding);
		byte[] serverHostKey = reply.GetHostKey();
		byte[] serverPublic = reply.GetExchangeValue();
		byte[] signature = reply.GetSignature();
		// A null result selects the agreement path.
		byte[] rawSecret = helper.TryDecryptRaw(serverPublic);
		if (rawSecret == null)
		{
			KeyAgreement agreement = helper.CreateDigestKey(serverPublic);
			transform = new AgreementKeyStream(agreement, helper, this.hashAlgorithm);
		}
		else
		{
			// The raw secret is converted by ToMinimalSigned before KeyStream length-prefixes it.
			byte[] sharedSecret = ByteArrayUtilities.ToMinimalSigned(rawSecret);
			transform = new KeyStream(this.hashAlgorithm, sharedSecret);
			helper.Dispose();
		}
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(9982));
		MemoryStream stream = new MemoryStream();
		WriteLengthPrefixed(stream, clientVersion);
		WriteLengthPrefixed(stream, serverVersion);
		WriteLengthPrefixed(stream, clientInit);
		WriteLengthPrefixed(stream, serverInit);
		WriteLengthPrefixed(stream, serverHostKey);
		WriteLengthPrefixed(stream, clientPublic);
		WriteLengthPrefixed(stream, serverPublic);
		// Only the agreement path needs the retry below; a KeyStream result goes straight to the
		// single hash and check.
		AgreementKeyStream agreementStream = transform as AgreementKeyStream;
		if (agreementStream != null)
		{
			session.LogMessage(LogLevel.Debug, StringLookup.GetString(9889));
			// Byte length of the curve's key: a keySize of 521 gives (521+7)/8 = 66, and 256 gives
			// 32.
			int length = (this.keySize + 7) / 8;
			// The first attempt assumes the secret needs one extra leading zero byte, with the
			// header length counting it. A successful check returns at once.
			agreementStream.SetPadding(length, -1);
			exchangeHash = transform.ComputeHash(stream.ToArray(), null);
			if (this.VerifySignature(serverHostKey, exchangeHash, signature, out hostKey) == null)
			{
				return;
			}
			// The second attempt uses the plain length with no extra byte, then falls through to
			// the common hash and check.
			agreementStream.SetPadding(length, 0);
		}
		exchangeHash = transform.ComputeHash(stream.ToArray(), null);
		SshException ex = this.VerifySignature(serverHostKey, exchangeHash, signature, out hostKey);
		if (ex == null)
		{
			return;
		}
		// When both encodings failed on the agreement path, the error is logged and tagged with a
		// distinct code before being thrown.
		if (agreementStream != null)
		{
			session.LogMessage(LogLevel.Info, StringLookup.GetString(10110));
			ex.Code = StringLookup.GetString(10032);
		}
		throw ex;
	}
}
