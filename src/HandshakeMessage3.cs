/*
 * Base for handshake messages. It writes the 4-byte message header, parses raw handshake bytes
 * into the matching message class, and converts the two-byte signature-and-hash field to and from
 * algorithm values. Subclasses supply a Length that includes the header bytes.
 */
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal abstract class HandshakeMessage3 : Fragment
{
	private TlsContentType2 handshakeType;

	public override void WriteTo(byte[] buffer, int offset)
	{
		// The header is the type byte followed by the body length as 24 bits big-endian; for
		// example, a Length of 0x010008 gives a body of 0x010004, written as 01 00 04.
		int length = Length - 4;
		buffer[offset] = (byte)handshakeType;
		buffer[offset + 1] = (byte)((length >> 16) & 0xFF);
		buffer[offset + 2] = (byte)((length >> 8) & 0xFF);
		buffer[offset + 3] = (byte)(length & 0xFF);
	}

	public TlsContentType2 HandshakeType
	{
		get { return handshakeType; }
	}

	public HandshakeMessage3(TlsContentType2 handshakeType)
		: base(TlsContentType.Handshake)
	{
		this.handshakeType = handshakeType;
	}

	public static HandshakeMessage3 Parse(byte[] buffer, int offset, int length, TlsProtocol protocol, TlsCipher cipher)
	{
		// Dispatches on the type byte at offset. Only ServerKeyExchange, CertificateRequest and
		// CertificateVerify receive the protocol, and only ServerKeyExchange also gets the cipher.
		// Unknown types return null rather than throwing, so callers must check the result.
		switch (buffer[offset])
		{
			case 0:
				return new HelloRequestMessage(buffer, offset, length);
			case 1:
				return new ClientHello2(buffer, offset, length);
			case 2:
				return new ServerHello2(buffer, offset, length);
			case 11:
				return new CertificateMessage2(buffer, offset, length);
			case 12:
				return new ServerKeyExchangeMessage(buffer, offset, length, protocol, cipher);
			case 13:
				return new CertificateRequestMessage(buffer, offset, length, protocol);
			case 14:
				return new ServerHelloDoneMessage(buffer, offset, length);
			case 15:
				return new CertificateVerify2(buffer, offset, length, protocol);
			case 16:
				return new ClientKeyExchangeMessage(buffer, offset, length);
			case 20:
				return new FinishedMessage2(buffer, offset, length);
			default:
				return null;
		}
	}

	protected static void ReadSignatureAndHash(byte[] buffer, ref int offset, out SignatureHashAlgorithm? hashAlgorithm, out KeyAlgorithm? keyAlgorithm, out SignatureParameters parameters)
	{
		parameters = null;

		byte hash = buffer[offset];
		// A first byte of 8 marks a 16-bit signature scheme rather than a hash and key pair. Only
		// the three RSA-PSS RSAE schemes are accepted, and they yield PSS parameters, an RSA key
		// and a hash algorithm of Unsupported.
		if (hash == 8)
		{
			CipherSuite scheme = (CipherSuite)(ushort)((hash << 8) | buffer[offset + 1]);
			HashingAlgorithmId hashId;
			switch (scheme)
			{
				case CipherSuite.RsaPssRsaeSha256:
					hashId = HashingAlgorithmId.SHA256;
					break;
				case CipherSuite.RsaPssRsaeSha384:
					hashId = HashingAlgorithmId.SHA384;
					break;
				case CipherSuite.RsaPssRsaeSha512:
					hashId = HashingAlgorithmId.SHA512;
					break;
				default:
					throw new TlsException(AlertCode.InternalError, StringLookup.GetString(31575));
			}

			SignatureParameters pss = new SignatureParameters();
			pss.HashAlgorithm = hashId;
			pss.PaddingScheme = SignaturePaddingScheme.Pss;
			parameters = pss;

			hashAlgorithm = SignatureHashAlgorithm.Unsupported;
			keyAlgorithm = KeyAlgorithm.RSA;
			offset = offset + 2;
			return;
		}

		// Otherwise the first byte is the hash, with MD5 refused under its own message, and the
		// second byte is the key algorithm; parameters stay null. Both forms advance offset by 2,
		// for example from 10 to 12, and any unknown code throws before offset moves.
		switch ((global::HandshakeType)hash)
		{
			case global::HandshakeType.Md5:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
			case global::HandshakeType.Sha1:
				hashAlgorithm = SignatureHashAlgorithm.SHA1;
				break;
			case global::HandshakeType.Sha256:
				hashAlgorithm = SignatureHashAlgorithm.SHA256;
				break;
			case global::HandshakeType.Sha384:
				hashAlgorithm = SignatureHashAlgorithm.SHA384;
				break;
			case global::HandshakeType.Sha512:
				hashAlgorithm = SignatureHashAlgorithm.SHA512;
				break;
			default:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(31575));
		}

		switch ((PadMode)buffer[offset + 1])
		{
			case PadMode.Rsa:
				keyAlgorithm = KeyAlgorithm.RSA;
				break;
			case PadMode.Dsa:
				keyAlgorithm = KeyAlgorithm.DSA;
				break;
			case PadMode.Ecdsa:
				keyAlgorithm = KeyAlgorithm.ECDsa;
				break;
			default:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(31575));
		}

		offset = offset + 2;
	}

	protected static void WriteSignatureAndHash(SignatureHashAlgorithm hashAlgorithm, KeyAlgorithm keyAlgorithm, byte[] buffer, ref int offset)
	{
		global::HandshakeType hash;
		// Writes only the two-byte hash and key form, so PSS schemes cannot be emitted, and MD5,
		// MD4 and unlisted hashes throw. The hash byte is written and offset advanced before the
		// key algorithm is checked, so an unsupported key algorithm throws after one byte is
		// already written.
		switch (hashAlgorithm)
		{
			case SignatureHashAlgorithm.MD5:
			case SignatureHashAlgorithm.MD4:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
			case SignatureHashAlgorithm.SHA1:
				hash = global::HandshakeType.Sha1;
				break;
			case SignatureHashAlgorithm.SHA256:
				hash = global::HandshakeType.Sha256;
				break;
			case SignatureHashAlgorithm.SHA384:
				hash = global::HandshakeType.Sha384;
				break;
			case SignatureHashAlgorithm.SHA512:
				hash = global::HandshakeType.Sha512;
				break;
			default:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
		}

		buffer[offset] = (byte)hash;
		offset = offset + 1;

		PadMode signature;
		switch (keyAlgorithm)
		{
			case KeyAlgorithm.RSA:
				signature = PadMode.Rsa;
				break;
			case KeyAlgorithm.DSA:
				signature = PadMode.Dsa;
				break;
			case KeyAlgorithm.ECDsa:
				signature = PadMode.Ecdsa;
				break;
			default:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
		}

		buffer[offset] = (byte)signature;
		offset = offset + 1;
	}
}
