/*
 * Builds and parses the TLS CertificateRequest handshake body. The body has three parts: a
 * one-byte-prefixed list of certificate type codes; for TLS 1.2 and later, a two-byte-prefixed
 * list of signature/hash pairs; and a two-byte-prefixed list of distinguished names, each with its
 * own two-byte length. One constructor fills fixed type and algorithm lists for sending, and the
 * other decodes a received body. Both leave sig_hash null below TLS 1.2, so that field is then
 * left out. Length and WriteTo walk the fields in the same order, so Length equals the bytes
 * WriteTo emits including the four-byte header.
 */
using System;
using System.Collections;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class CertificateRequestMessage : HandshakeMessage3
{
	/// <summary>
	/// Compared against the numeric TlsProtocol value; 0x0303 is the TLS 1.2 version code, and any
	/// higher value also selects the signature/hash list.
	/// </summary>
	private const int Tls12Version = 0x0303;

	private byte [] cert_types;
	/// <summary>
	/// Each entry packs the hash code in the high byte and the signature code in the low byte; null
	/// means the field is absent from the message.
	/// </summary>
	private ushort [] sig_hash;
	private DistinguishedName [] names;

	public override int Length
	{
		get
		{
			// Starts with the four-byte handshake header.
			int length = 4;

			// cert_types
			length += 1 + cert_types.Length;

			// sig_hash
			if (sig_hash != null)
				length += 2 + sig_hash.Length * 2;

			// names
			length += 2;
			// Each name costs its encoded bytes plus a two-byte length; for names of 10 and 20
			// bytes this loop adds 34 on top of the 2 for the list length.
			for (int i = 0; i < names.Length; i++)
				length += names [i].CloneBytes ().Length + 2;

			return length;
		}
	}

	public override void WriteTo(byte[] message, int offset)
	{
		base.WriteTo(message, offset);

		// Skips the first four bytes, left to base.WriteTo; the type count that follows is a
		// single byte, so cert_types must hold at most 255 entries.
		int ptr = offset + 4;

		// cert_types
		message [ptr] = (byte)cert_types.Length;
		ptr++;
		cert_types.CopyTo (message, ptr);
		ptr += cert_types.Length;

		// sig_hash
		if (sig_hash != null)
		{
			int length = sig_hash.Length * 2;
			message [ptr] = (byte)((length >> 8) & 0xff);
			message [ptr + 1] = (byte)(length & 0xff);
			ptr += 2;
			for (int i = 0; i < sig_hash.Length; i++)
			{
				// Big-endian: 0x0401 is written as 0x04 then 0x01.
				message [ptr] = (byte)(sig_hash [i] >> 8);
				message [ptr + 1] = (byte)(sig_hash [i] & 0xff);
				ptr += 2;
			}
		}

		// names
		ptr += 2;
		// The two bytes just skipped hold the total names length, which is only known after the
		// loop and is filled in afterwards.
		int namesStart = ptr;
		for (int i = 0; i < names.Length; i++)
		{
			byte [] name = names [i].CloneBytes ();
			message [ptr] = (byte)((name.Length >> 8) & 0xff);
			message [ptr + 1] = (byte)(name.Length & 0xff);
			ptr += 2;
			name.CopyTo (message, ptr);
			ptr += name.Length;
		}

		// ptr now equals the bytes written for all names including their own prefixes, e.g. 34 for
		// names of 10 and 20 bytes, stored as 0x00 0x22 in the reserved slot.
		ptr -= namesStart;
		message [namesStart - 2] = (byte)((ptr >> 8) & 0xff);
		message [namesStart - 1] = (byte)(ptr & 0xff);
	}

	public CertificateRequestMessage (DistinguishedName [] names, TlsProtocol protocol) : base (TlsContentType2.CertificateRequest)
	{
		this.names = names;
		// Offers the RSA and DSS signing certificate types for every protocol version.
		cert_types = new byte [] {
			1, // rsa_sign
			2, // dss_sign
		};

		if ((int)protocol >= Tls12Version)
			sig_hash = new ushort []
			{
				0x0201, // SHA-1 with RSA
				0x0401, // SHA-256 with RSA
				0x0501, // SHA-384 with RSA
				0x0601, // SHA-512 with RSA
				0x0202, // SHA-1 with DSA
			};
	}

	public CertificateRequestMessage (byte [] buffer, int offset, int length, TlsProtocol protocol) :
		base (TlsContentType2.CertificateRequest)
	{
		// Parsing starts after the four-byte header; every later check compares the next read
		// against offset + length, the end of this message, and fails with a DecodeError alert.
		int bound = offset + 4;

		// certificate_types
		if (offset + length < bound + 1)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
			);

		// The type count is one byte, so at most 255 codes can follow.
		int lng = buffer [bound];
		bound++;

		if (offset + length < bound + lng)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
			);

		cert_types = new byte [lng];
		Array.Copy (buffer, bound, cert_types, 0, lng);
		bound += lng;

		// supported_signature_algorithms
		if ((int)protocol >= Tls12Version)
		{
			if (offset + length < bound + 2)
				throw new TlsException (
					AlertCode.DecodeError,
					StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
				);

			lng = buffer [bound] * 256 + buffer [bound + 1];
			bound += 2;

			// An odd byte count cannot hold whole two-byte pairs, so it is rejected as a decode
			// error.
			if (offset + length < bound + lng || (lng & 1) != 0)
				throw new TlsException (
					AlertCode.DecodeError,
					StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
				);

			// Converts from bytes to pair count, e.g. 10 bytes become 5 entries.
			lng /= 2;
			sig_hash = new ushort [lng];
			for (int i = 0; i < lng; i++)
			{
				sig_hash [i] = (ushort)(buffer [bound] * 256 + buffer [bound + 1]);
				bound += 2;
			}
		}

		// distinguished names
		if (offset + length < bound + 2)
			throw new TlsException (
				AlertCode.DecodeError,
				StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
			);
		lng = buffer [bound] * 256 + buffer [bound + 1];
		bound += 2;
		// namesBound marks where the list ends according to its announced length; the loop below
		// stops once bound reaches or passes it.
		int namesBound = bound + lng;

		ArrayList publicNames = new ArrayList ();

		while (bound < namesBound)
		{
			// Each name is checked against the end of the message rather than against namesBound.
			if (offset + length < bound + 2)
				throw new TlsException (
					AlertCode.DecodeError,
					StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
				);

			lng = buffer [bound] * 256 + buffer [bound + 1];
			if (offset + length < bound + 2 + lng)
				throw new TlsException (
					AlertCode.DecodeError,
					StringUtilities.Format (StringLookup.GetString (1921), new object [] { StringLookup.GetString (329) })
				);

			byte [] name = new byte [lng];
			Array.Copy (buffer, bound + 2, name, 0, lng);
			DistinguishedName dn = new DistinguishedName (name);
			publicNames.Add (dn);

			bound += 2 + lng;
		}

		// An empty list (length 0) skips the loop and yields an empty array, not null, so Length
		// and WriteTo still work on the parsed message.
		this.names = (DistinguishedName [])publicNames.ToArray (typeof (DistinguishedName));
	}

	public DistinguishedName [] CertificateAuthorities
	{
		get { return names; }
	}
}
