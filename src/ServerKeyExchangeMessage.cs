/*
 * Builds, parses and verifies the ServerKeyExchange body in three layouts that share the same
 * fields. In the Diffie-Hellman layout, p, g and Ys sit in field_P, field_G and field_Y. In the
 * RSA layout, the modulus and exponent sit in field_P and field_G with the signature in field_Y.
 * In the elliptic-curve layout, field_G holds the encoded curve type, curve id and point, and
 * field_P the point alone. Sending constructors fill these fields and sign the client random,
 * server random and parameters produced by BytesForSigning; after parsing, VerifySignature
 * rebuilds the same bytes and checks them against the server certificate. Length and WriteTo
 * choose the layout from namedCurve, then append the optional signature/hash pair and
 * length-prefixed signature.
 */
using System;
using System.IO;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class ServerKeyExchangeMessage : HandshakeMessage3
{
	/// <summary>
	/// Sending RSA parameters is refused from this protocol value (TLS 1.1) upward.
	/// </summary>
	private const int Tls11Version = 0x0302;
	private const int Tls12Version = 0x0303;

	private byte[] field_P;
	private byte[] field_G;
	private byte[] field_Y;
	private byte[] field_signature;
	/// <summary>
	/// Left null below TLS 1.2; when null, VerifySignature falls back to a per-algorithm default
	/// hash.
	/// </summary>
	private SignatureHashAlgorithm? signatureHash;
	private KeyAlgorithm? signatureAlgorithm;
	/// <summary>
	/// Non-null marks the elliptic-curve layout; the value is the curve id, read or written as two
	/// big-endian bytes.
	/// </summary>
	private ErrorSubcode? namedCurve;
	/// <summary>
	/// True when field_Y carries the signature instead of a public value, which keeps it out of the
	/// signed bytes.
	/// </summary>
	private bool yHoldsSignature;
	/// <summary>
	/// Filled only by ReadSignatureAndHash while parsing; when set, VerifySignature uses it instead
	/// of choosing a hash by key algorithm.
	/// </summary>
	private SignatureParameters signatureParams;

	public override int Length
	{
		get
		{
			// In the RSA layout the signature sits in field_Y and field_signature is null, so the
			// signature is counted once, among the three prefixed values.
			int length = 4;

			// field_G already contains its own curve type, curve id and point-length bytes, so it
			// is counted without an extra prefix; e.g. a 65-byte point makes field_G 69 bytes.
			if (namedCurve != null)
			{
				// curve parameters (variable)
				length += field_G.Length;
			}
			else
			{
				// field_P (variable)
				length += field_P.Length + 2;

				// field_G (variable)
				length += field_G.Length + 2;

				// field_Y (variable)
				length += field_Y.Length + 2;
			}

			// signatureHash and signatureAlgorithm (optional)
			if (signatureHash != null || signatureAlgorithm != null)
				length += 2;

			// field_signature (optional)
			if (field_signature != null)
				length += field_signature.Length + 2;

			return length;
		}
	}

	public override void WriteTo(byte[] message, int offset)
	{
		base.WriteTo(message, offset);

		int ptr = offset + 4;
		if (namedCurve != null)
		{
			field_G.CopyTo (message, ptr);
			ptr += field_G.Length;
		}
		else
		{
			// field_P (variable)
			PutData(message, ref ptr, field_P);

			// field_G (variable)
			PutData(message, ref ptr, field_G);

			// field_Y (variable)
			PutData(message, ref ptr, field_Y);
		}

		// signatureHash and signatureAlgorithm (optional)
		if (signatureHash != null || signatureAlgorithm != null)
		{
			// Both values must be set here, since .Value throws on a null nullable; the sending
			// constructors shown set them together.
			HandshakeMessage3.WriteSignatureAndHash(signatureHash.Value, signatureAlgorithm.Value, message, ref ptr);
		}

		// field_signature (optional)
		if (field_signature != null)
		{
			message [ptr] = (byte)((field_signature.Length >> 8) & 0xff);
			message [ptr + 1] = (byte)(field_signature.Length & 0xff);
			field_signature.CopyTo (message, ptr + 2);
			ptr += field_signature.Length + 2;
		}
	}

	// Appends data and length to a buffer, increases the pointer
	private void PutData(byte[] buffer, ref int offset, byte[] field)
	{
		// setting the length
		buffer [offset] = (byte)((field.Length >> 8) & 0xff);
		buffer [offset + 1] = (byte)(field.Length & 0xff);
		field.CopyTo(buffer, offset + 2);
		// The length prefix is two bytes, so field must be at most 65535 bytes.
		offset += field.Length + 2;
	}

	// Feeds the signed parameters to a hash
	private void PutData(IHashAlgorithm hash, byte[] clientRandom, byte[] serverRandom)
	{
		byte[] data = BytesForSigning (clientRandom, serverRandom);
		hash.HashCore2 (data, 0, data.Length);
	}

	// Concatenates messages for signing and hashing
	private byte[] BytesForSigning (byte [] clientRandom, byte [] serverRandom)
	{
		// The signed bytes are client random, server random, then either field_G as stored or each
		// of P, G and Y with a two-byte big-endian length. Sender and verifier must build them
		// identically, so the fields must be filled before this runs.
		using (MemoryStream stream = new MemoryStream ())
		{
			stream.Write (clientRandom, 0, clientRandom.Length);
			stream.Write (serverRandom, 0, serverRandom.Length);
			if (namedCurve != null)
			{
				stream.Write (field_G, 0, field_G.Length);
			}
			else
			{
				stream.WriteByte ((byte)(field_P.Length >> 8));
				stream.WriteByte ((byte)(field_P.Length & 0xff));
				stream.Write (field_P, 0, field_P.Length);
				stream.WriteByte ((byte)(field_G.Length >> 8));
				stream.WriteByte ((byte)(field_G.Length & 0xff));
				stream.Write (field_G, 0, field_G.Length);
				// With yHoldsSignature the third value is the signature itself, not a public value, so
				// it is left out of the signed data.
				if (field_Y != null && !yHoldsSignature)
				{
					stream.WriteByte ((byte)(field_Y.Length >> 8));
					stream.WriteByte ((byte)(field_Y.Length & 0xff));
					stream.Write (field_Y, 0, field_Y.Length);
				}
			}

			return stream.ToArray ();
		}
	}

	public bool VerifySignature (Certificate key, byte [] client_random, byte [] server_random)
	{
		KeyAlgorithm algorithm = key.KeyAlgorithm;

		// A signature/hash pair that names a different algorithm from the certificate's key is
		// rejected before any check.
		if (signatureAlgorithm != null && algorithm != signatureAlgorithm.Value)
			throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));

		byte[] signature;

		// When a pair was parsed into signatureParams, those parameters fully describe the check;
		// the signature comes from field_signature or, failing that, field_Y.
		if (signatureParams != null)
		{
			if (field_signature != null) signature = field_signature;
			else signature = field_Y;
			byte [] dataSign = BytesForSigning (client_random, server_random);
			return key.VerifyData (dataSign, signature, signatureParams);
		}

		SignatureHashAlgorithm hash;

		if (algorithm == KeyAlgorithm.RSA)
		{
			if (field_signature != null) signature = field_signature;
			else signature = field_Y;

			// Without a pair (before TLS 1.2), RSA falls back to MD5SHA1, and the hash object is
			// fed the bytes from BytesForSigning.
			hash = signatureHash.GetValueOrDefault(SignatureHashAlgorithm.MD5SHA1);
			using (Md5Sha1Hash md5sha1 = new Md5Sha1Hash (hash))
			{
				PutData(md5sha1, client_random, server_random);
				return key.VerifyHash (md5sha1.HashFinal2 (), hash, signature);
			}
		}

		if (algorithm == KeyAlgorithm.ECDsa)
		{
			if (field_signature != null) signature = field_signature;
			else signature = field_Y;

			SignatureParameters parameters = new SignatureParameters();
			parameters.Format = SignatureFormat.Pkcs;
			// ECDSA falls back to SHA-1 when no pair was sent, and verifies the signed bytes
			// themselves rather than a precomputed hash.
			parameters.HashAlgorithm = AlgorithmNames.ToHashAlgorithmId(signatureHash.GetValueOrDefault(SignatureHashAlgorithm.SHA1));
			byte[] data = BytesForSigning(client_random, server_random);
			return key.VerifyData(data, signature, parameters);
		}

		// Any other key algorithm takes the DSA path, which needs a separate signature field.
		if (field_signature == null)
			throw new TlsException(AlertCode.DecodeError, StringUtilities.Format (StringLookup.GetString(1921), new object[] { StringLookup.GetString(374) }));

		byte[] algorithmSignature;
		try
		{
			// Converts the received signature with DecodeSignature for DSA; a
			// CryptographicException there is reported as a decode-error alert with the original
			// exception attached.
			algorithmSignature = FeatureFlags2.DecodeSignature(field_signature, KeyAlgorithm.DSA);
		}
		catch (System.Security.Cryptography.CryptographicException e)
		{
			throw new TlsException(TlsAlertLevel.Fatal, AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), new object[] { StringLookup.GetString(374) }), e);
		}

		if (signatureHash != null)
		{
			// The DSA path only hashes with SHA-1, so any other announced hash is refused.
			if (signatureHash.Value != SignatureHashAlgorithm.SHA1)
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(31575));
		}

		IHashAlgorithm sha1 = new HashComputer2 (HashingAlgorithmId.SHA1).CreateHashTransform ();

		PutData(sha1, client_random, server_random);

		return key.VerifyHash (sha1.HashFinal2 (), SignatureHashAlgorithm.SHA1, algorithmSignature);
	}

	public ErrorSubcode GetNamedCurve ()
	{
		// Returns the default ErrorSubcode value when the message is not in the elliptic-curve
		// layout.
		return namedCurve.GetValueOrDefault ();
	}

	public byte[] GetModulus ()
	{
		return field_P;
	}

	/// <summary>
	/// Returns the stored arrays themselves in a new object, so changing them alters this message.
	/// </summary>
	public DiffieHellmanParameters GetDiffieHellmanParameters ()
	{
		return new DiffieHellmanParameters ()
		{
			P = field_P,
			G = field_G,
			Y = field_Y,
		};
	}

	/// <summary>
	/// Meaningful for the RSA layout, where field_P holds the modulus and field_G the exponent.
	/// </summary>
	public System.Security.Cryptography.RSAParameters GetRsaParameters ()
	{
		return new System.Security.Cryptography.RSAParameters ()
		{
			Modulus = field_P,
			Exponent = field_G,
		};
	}

	/// <summary>
	/// Without a certificate, no signature or pair is set, so the message carries only the three
	/// prefixed values.
	/// </summary>
	public ServerKeyExchangeMessage (DiffieHellmanParameters key) : base (TlsContentType2.ServerKeyExchange)
	{
		field_P = key.P;
		field_G = key.G;
		field_Y = key.Y;
	}

	/// <summary>
	/// Chains to the Diffie-Hellman constructor first, so field_P, field_G and field_Y are set
	/// before BytesForSigning reads them.
	/// </summary>
	public ServerKeyExchangeMessage (Certificate key, DiffieHellmanParameters dh, byte [] client_random,
		byte [] server_random, TlsProtocol protocol): this (dh)
	{
		if (key.KeyAlgorithm == KeyAlgorithm.RSA)
		{
			SignatureHashAlgorithm hash;
			if ((int)protocol >= Tls12Version)
			{
				signatureAlgorithm = KeyAlgorithm.RSA;
				// TLS 1.2 RSA signatures name SHA-256 in the signature/hash pair.
				hash = SignatureHashAlgorithm.SHA256;
				signatureHash = hash;
			}
			else
			{
				// Before TLS 1.2 no pair is written, matching the MD5SHA1 default that
				// VerifySignature uses when no pair is present.
				hash = SignatureHashAlgorithm.MD5SHA1;
			}
			using (Md5Sha1Hash md5Sha1 = new Md5Sha1Hash (hash))
			{
				PutData(md5Sha1, client_random, server_random);
				field_signature = key.SignHash (md5Sha1.HashFinal2 (), hash, true);
			}
		}
		else
		{
			// Every non-RSA key takes this branch and is handled as DSA: a SHA-1 hash is signed
			// and the result encoded with EncodeSignature.
			if ((int)protocol >= Tls12Version)
			{
				signatureAlgorithm = KeyAlgorithm.DSA;
				signatureHash = SignatureHashAlgorithm.SHA1;
			}

			IHashAlgorithm sha1 = new HashComputer2 (HashingAlgorithmId.SHA1).CreateHashTransform ();
			PutData(sha1, client_random, server_random);

			byte[] rawSignature = key.SignHash(sha1.HashFinal2 (), SignatureHashAlgorithm.SHA1, true);
			field_signature = FeatureFlags2.EncodeSignature(rawSignature, KeyAlgorithm.DSA);
		}
	}

	public ServerKeyExchangeMessage (Certificate key, System.Security.Cryptography.RSAParameters rsa, byte [] client_random,
		byte [] server_random, TlsProtocol protocol) : base(TlsContentType2.ServerKeyExchange)
	{
		// Only protocols below TLS 1.1 accept this layout; later versions throw an internal-error
		// alert.
		if ((int)protocol >= Tls11Version)
			throw new TlsException (
				AlertCode.InternalError,
				StringLookup.GetString (116)
			);

		field_P = rsa.Modulus;
		field_G = rsa.Exponent;

		using (Md5Sha1Hash md5sha1 = new Md5Sha1Hash (SignatureHashAlgorithm.MD5SHA1))
		{
			PutData(md5sha1, client_random, server_random);
			// The signature goes into field_Y. BytesForSigning ran while field_Y was still null,
			// and setting yHoldsSignature keeps it excluded when the same bytes are rebuilt for
			// verification.
			field_Y = key.SignHash (md5sha1.HashFinal2 (), SignatureHashAlgorithm.MD5SHA1, true);
			yHoldsSignature = true;
		}
	}

	public ServerKeyExchangeMessage (Certificate key, ErrorSubcode namedCurve, byte [] p,
		byte [] client_random, byte [] server_random, TlsProtocol protocol) : base(TlsContentType2.ServerKeyExchange)
	{
		this.namedCurve = namedCurve;
		field_P = p;
		KeyAlgorithm algorithm = key.KeyAlgorithm;
		SignatureHashAlgorithm hash;
		switch (algorithm)
		{
			case KeyAlgorithm.RSA:
			case KeyAlgorithm.ECDsa:
				// The point length goes into a single byte, so points over 255 bytes are refused.
				if (p.Length > 255)
					throw new TlsException(AlertCode.InternalError, StringLookup.GetString(356));
				BinaryBuffer writer = new BinaryBuffer ();
				// Curve type 3 is named_curve in TLS; field_G becomes [3, curve high, curve low,
				// point length, point], e.g. 69 bytes for a 65-byte point.
				writer.WriteByte (3);
				writer.WriteUInt16BigEndian ((ushort)namedCurve);
				writer.WriteByte ((byte)p.Length);
				writer.WriteBytes (p);
				field_G = writer.ToArray ();

				if ((int)protocol >= Tls12Version)
				{
					if (algorithm == KeyAlgorithm.ECDsa)
					{
						// For TLS 1.2 ECDSA, the hash is derived from the certificate's public key
						// algorithm OID through AlgorithmNames.
						AlgorithmIdentifier publicKeyAlgorithm = key.GetPublicKeyAlgorithm ();
						string algOid = AlgorithmNames.GetAlgorithmOid (publicKeyAlgorithm);
						hash = AlgorithmNames.GetSignatureHashAlgorithm (algOid);
						this.signatureAlgorithm = KeyAlgorithm.ECDsa;
					}
					else
					{
						hash = SignatureHashAlgorithm.SHA256;
						this.signatureAlgorithm = KeyAlgorithm.RSA;
					}

					this.signatureHash = hash;
				}
				else if (algorithm == KeyAlgorithm.ECDsa)
				{
					hash = SignatureHashAlgorithm.SHA1;
				}
				else
				{
					hash = SignatureHashAlgorithm.MD5SHA1;
				}

				// ECDSA signs the full signed bytes directly in Pkcs format; field_G must already
				// be built because BytesForSigning includes it in the elliptic-curve layout.
				if (algorithm == KeyAlgorithm.ECDsa)
				{
					SignatureParameters parameters = new SignatureParameters();
					parameters.Format = SignatureFormat.Pkcs;

					parameters.HashAlgorithm = AlgorithmNames.ToHashAlgorithmId(hash);
					byte[] data = BytesForSigning(client_random, server_random);
					field_signature = key.SignData(data, parameters);

					return;
				}
				using (Md5Sha1Hash md5sha1 = new Md5Sha1Hash (hash))
				{
					PutData(md5sha1, client_random, server_random);
					field_signature = key.SignHash (md5sha1.HashFinal2 (), hash, true);
				}
				break;
			// Only RSA and ECDSA certificates can sign the elliptic-curve layout.
			default:
				throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
		}
	}

	public ServerKeyExchangeMessage (byte [] buffer, int offset, int length, TlsProtocol protocol,
		TlsCipher cipher) : base (TlsContentType2.ServerKeyExchange)
	{
		int bound = offset + 4;
		int length1;
		TlsKeyExchangeAlgorithm exchange = cipher.KeyExchangeAlgorithm;

		// Both ECDHE exchanges parse through a BinaryBuffer limited to offset + length, the end of
		// this message.
		if (exchange == TlsKeyExchangeAlgorithm.ECDHE_RSA || exchange == TlsKeyExchangeAlgorithm.ECDHE_ECDSA)
		{
			BinaryBuffer reader = new BinaryBuffer (buffer, offset + length);
			int initPointer = bound;
			reader.Advance (bound);
			byte type = reader.ReadByte();
			// Only curve type 3 (named curve) is accepted.
			if (type != 0x03)
				throw new TlsException (
					AlertCode.DecodeError,
					StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
				);
			ErrorSubcode namedCurve = (ErrorSubcode) reader.ReadUInt16BigEndian ();
			int pointLength = reader.ReadByte ();
			byte [] p = reader.ReadBytes (pointLength);

			// initialBound marks the end of the curve parameters; the bytes from initPointer up to
			// it are kept verbatim in field_G so that BytesForSigning reproduces exactly what the
			// server signed.
			int initialBound = bound = reader.Position2;
			if ((int)protocol >= Tls12Version)
			{
				// ReadSignatureAndHash advances bound past the pair, and the reader is moved there
				// before reading the signature length.
				HandshakeMessage3.ReadSignatureAndHash (buffer, ref bound, out signatureHash, out signatureAlgorithm, out signatureParams);
			}
			reader.Position2 = bound;
			int signatureLength = reader.ReadUInt16BigEndian ();
			byte[] signature = reader.ReadBytes (signatureLength);

			this.namedCurve = namedCurve;
			this.field_P = p;
			this.field_G = new byte [initialBound - initPointer];
			Array.Copy (buffer, initPointer, field_G, 0, field_G.Length);
			this.field_signature = signature;

			return;
		}

		// field_P
		if (offset + length < bound + 2)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);

		// Diffie-Hellman and RSA layouts: three values, each with a two-byte big-endian length and
		// each checked against the message end before copying; e.g. bytes 0x00 0x80 announce 128
		// bytes.
		length1 = buffer [bound] * 256 + buffer [bound + 1];
		if (offset + length < bound + 2 + length1)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);
		field_P = new byte [length1];
		Array.Copy (buffer, bound + 2, field_P, 0, length1);

		bound += 2 + length1;

		// field_G
		if (offset + length < bound + 2)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);

		length1 = buffer [bound] * 256 + buffer [bound + 1];
		if (offset + length < bound + 2 + length1)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);
		field_G = new byte [length1];
		Array.Copy (buffer, bound + 2, field_G, 0, length1);

		bound += 2 + length1;

		// field_Y
		if (offset + length < bound + 2)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);

		length1 = buffer [bound] * 256 + buffer [bound + 1];
		if (offset + length < bound + 2 + length1)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);
		field_Y = new byte [length1];
		Array.Copy (buffer, bound + 2, field_Y, 0, length1);

		bound += 2 + length1;

		// in case this message specified moduli size > 512
		if (cipher.Exportable && cipher.KeyExchangeAlgorithm == TlsKeyExchangeAlgorithm.RSA)
			yHoldsSignature = true;

		// With fewer than two bytes left the message has no signature, leaving field_signature and
		// the pair null.
		if (offset + length < bound + 2)
			return;

		// signatureHash and signatureAlgorithm (optional)
		if ((int)protocol >= Tls12Version)
		{
			HandshakeMessage3.ReadSignatureAndHash (buffer, ref bound, out signatureHash, out signatureAlgorithm, out signatureParams);

			// After the pair, two bytes for the signature length must remain.
			if (offset + length < bound + 2)
				throw new TlsException (
					AlertCode.DecodeError,
					StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
				);
		}

		// field_signature (optional)
		length1 = buffer [bound] * 256 + buffer [bound + 1];
		// The signature is the last field read; parsing ends after it.
		if (offset + length < bound + 2 + length1)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (374) })
			);
		field_signature = new byte [length1];
		Array.Copy (buffer, bound + 2, field_signature, 0, length1);
		bound += 2 + length1;
	}
}
