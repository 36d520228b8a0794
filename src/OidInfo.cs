using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// An attribute type of a distinguished name: its identifier, the short name used in the string
/// form and the ASN.1 string type its values are encoded as. Known types come from the table of
/// RFC 2253, section 2.3; any other identifier is shown as its dotted value.
/// </summary>
internal class OidInfo
{
	private const string OidPrefix = "OID.";

	private static readonly OidInfo[] known = new OidInfo[]
	{
		new OidInfo("2.5.4.3", "CN", Asn1Type.Unknown),
		new OidInfo("2.5.4.7", "L", Asn1Type.Unknown),
		new OidInfo("2.5.4.8", "ST", Asn1Type.Unknown),
		new OidInfo("2.5.4.10", "O", Asn1Type.Unknown),
		new OidInfo("2.5.4.11", "OU", Asn1Type.Unknown),
		new OidInfo("2.5.4.6", "C", Asn1Type.PrintableString),
		new OidInfo("2.5.4.9", "STREET", Asn1Type.Unknown),
		new OidInfo("0.9.2342.19200300.100.1.25", "DC", Asn1Type.IA5String),
		new OidInfo("0.9.2342.19200300.100.1.1", "UID", Asn1Type.Unknown),
	};

	private readonly string value;

	private readonly string displayName;

	/// <summary>
	/// Unknown stands for DirectoryString: PrintableString when the text fits it, otherwise
	/// UTF8String.
	/// </summary>
	private readonly Asn1Type valueType;

	private OidInfo(string value, string displayName, Asn1Type valueType)
	{
		this.value = value;
		this.displayName = displayName;
		this.valueType = valueType;
	}

	public ObjectIdentifier Oid
	{
		get { return new ObjectIdentifier(value); }
	}

	public string DisplayName
	{
		get { return displayName; }
	}

	/// <summary>
	/// Looks up a dotted identifier, optionally written with the "OID." prefix. Identifiers not in
	/// the table are accepted with their dotted value as the name; a malformed one throws when its
	/// Oid is read.
	/// </summary>
	public static OidInfo FromValue(string oid)
	{
		string text = oid.Trim();
		if (text.StartsWith(OidPrefix, StringComparison.OrdinalIgnoreCase))
			text = text.Substring(OidPrefix.Length);

		foreach (OidInfo info in known)
		{
			if (info.value == text)
				return info;
		}

		return new OidInfo(text, text, Asn1Type.Unknown);
	}

	/// <summary>
	/// Looks up a short name such as CN, ignoring case. Names not in the table throw.
	/// </summary>
	public static OidInfo FromName(string name)
	{
		string text = name.Trim();

		foreach (OidInfo info in known)
		{
			if (string.Equals(info.displayName, text, StringComparison.OrdinalIgnoreCase))
				return info;
		}

		throw new ParseException(null);
	}

	/// <summary>
	/// Encodes a value in its RFC 2253 string form: '#' followed by hex is the value's own BER
	/// encoding; otherwise the text, quoted or not, has its escapes resolved ("\," or a hex pair
	/// such as "\C3\A9") and is encoded as this attribute's string type.
	/// </summary>
	public IAsn1Node EncodeValue(string text)
	{
		string s = text.TrimStart(' ');

		if (s.Length > 0 && s[0] == '#')
			return new ContentNode(ParseHex(s, 1, s.Length - 1));

		int start = 0;
		int end = s.Length;
		bool quoted = s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"';
		if (quoted)
		{
			start = 1;
			end = s.Length - 1;
		}

		List<byte> bytes = new List<byte>();
		for (int i = start; i < end; i++)
		{
			char c = s[i];
			if (c == '\\' && i + 1 < end)
			{
				if (i + 2 < end && IsHex(s[i + 1]) && IsHex(s[i + 2]))
				{
					bytes.AddRange(ParseHex(s, i + 1, 2));
					i += 2;
					continue;
				}

				i++;
				c = s[i];
			}
			else if (quoted && c == '"' && i + 1 < end && s[i + 1] == '"')
			{
				// A doubled quote inside a quoted value stands for one quote.
				i++;
			}

			bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
		}

		string plain = Encoding.UTF8.GetString(bytes.ToArray());

		Asn1Type type = valueType;
		if (type == Asn1Type.Unknown || type == Asn1Type.PrintableString)
			type = IsPrintable(plain) ? Asn1Type.PrintableString : Asn1Type.Utf8String;

		byte[] content = type == Asn1Type.Utf8String
			? Encoding.UTF8.GetBytes(plain)
			: TextEncodings.AsciiEncoding.GetBytes(plain);

		return new StringValue(type, content);
	}

	/// <summary>
	/// PrintableString allows letters, digits, space and ' ( ) + , - . / : = ?.
	/// </summary>
	private static bool IsPrintable(string s)
	{
		foreach (char c in s)
		{
			if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
				continue;
			if (" '()+,-./:=?".IndexOf(c) < 0)
				return false;
		}
		return true;
	}

	private static bool IsHex(char c)
	{
		return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
	}

	private static byte[] ParseHex(string s, int offset, int length)
	{
		if (length % 2 != 0)
			throw new ParseException(null);

		byte[] result = new byte[length / 2];
		for (int i = 0; i < result.Length; i++)
		{
			char high = s[offset + 2 * i];
			char low = s[offset + 2 * i + 1];
			if (!IsHex(high) || !IsHex(low))
				throw new ParseException(null);

			result[i] = (byte)Convert.ToInt32(new string(new char[] { high, low }), 16);
		}
		return result;
	}
}
