using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 OBJECT IDENTIFIER node. The content holds the encoded arcs; Oid gives them as an
/// ObjectIdentifier.
/// </summary>
internal class Asn1Oid : PrimitiveNode
{
	ObjectIdentifier oid;

	public Asn1Oid()
	{
	}

	public Asn1Oid(ObjectIdentifier oid)
		: base(Asn1Type.Oid, EncodeOid(oid.Value))
	{
		this.oid = oid;
	}

	/// <summary>
	/// Read from the content on first use after decoding, so a node filled by the decoder gives
	/// the identifier it received.
	/// </summary>
	public ObjectIdentifier Oid
	{
		get
		{
			if (oid == null && Content != null)
			{
				oid = new ObjectIdentifier(DecodeOid(Content));
			}

			return oid;
		}
	}

	public override void WriteTag(Asn1Type tag, bool constructed, int tagNo)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Oid, tag, constructed);

		oid = null;
		base.WriteTag(tag, constructed, tagNo);
	}

	public static Asn1Oid Decode(byte[] value)
	{
		var node = new Asn1Oid();

		Asn1DecodingStream.Decode(node, value, 0, value.Length);

		return node;
	}

	/// <summary>
	/// Encodes dotted text such as 1.2.840.113549 as OID content bytes (X.690 8.19): the first two
	/// arcs are joined as 40 * first + second, and each value is written base 128, high groups
	/// first, with the top bit set on all bytes but the last. Malformed text throws.
	/// </summary>
	public static byte[] EncodeOid(string text)
	{
		string[] parts = text.Split('.');

		if (parts.Length < 2)
		{
			throw new CryptographicException();
		}

		var arcs = new BigInteger[parts.Length];

		for (int i = 0; i < parts.Length; i++)
		{
			if (parts[i].Length == 0 || !BigInteger.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out arcs[i]))
			{
				throw new CryptographicException();
			}
		}

		// The first arc is 0, 1 or 2; under 0 and 1 the second arc is below 40.
		if (arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
		{
			throw new CryptographicException();
		}

		var output = new List<byte>();

		AppendArc(output, arcs[0] * 40 + arcs[1]);

		for (int i = 2; i < arcs.Length; i++)
		{
			AppendArc(output, arcs[i]);
		}

		return output.ToArray();
	}

	static void AppendArc(List<byte> output, BigInteger value)
	{
		int start = output.Count;

		output.Add((byte)(value & 0x7f));
		value >>= 7;

		while (value > 0)
		{
			output.Insert(start, (byte)((value & 0x7f) | 0x80));
			value >>= 7;
		}
	}

	/// <summary>
	/// Reverses EncodeOid. The first value splits into two arcs: below 80 it is 40 * first +
	/// second with first 0 or 1, otherwise the first arc is 2.
	/// </summary>
	static string DecodeOid(byte[] content)
	{
		if (content.Length == 0 || (content[content.Length - 1] & 0x80) != 0)
		{
			throw new CryptographicException();
		}

		var text = new StringBuilder();
		BigInteger value = BigInteger.Zero;
		bool first = true;

		for (int i = 0; i < content.Length; i++)
		{
			value = (value << 7) | (content[i] & 0x7f);

			if ((content[i] & 0x80) != 0)
			{
				continue;
			}

			if (first)
			{
				int top = value < 80 ? (int)(value / 40) : 2;
				text.Append(top);
				text.Append('.');
				text.Append((value - top * 40).ToString(CultureInfo.InvariantCulture));
				first = false;
			}
			else
			{
				text.Append('.');
				text.Append(value.ToString(CultureInfo.InvariantCulture));
			}

			value = BigInteger.Zero;
		}

		return text.ToString();
	}
}
