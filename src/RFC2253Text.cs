/*
 * Turns a DER-encoded name into text. Format decodes the bytes into an AttributeSequence and emits
 * its RDNs in reverse order. FormatRDN joins the attribute entries of each RDN. FormatAVA writes
 * an entry as its display name and a looked-up separator, then either the decoded text or a
 * '#'-prefixed hex dump. Null or empty input gives an empty string.
 */
using System;
using System.Text;

/// <summary>
/// Formatter for DN formats.
/// </summary>
internal class DistinguishedNameFormatter
{
	private const string OidPrefix = "OID.";
	private const string Equal = "=";
	private const string RdnSeparator = ", ";
	private const string AvaSeparator = " + ";

	/// <summary>
	/// Converts a DER encoded name to its string X.500 representation.
	/// </summary>
	/// <param name="input">The byte array.</param>
	/// <returns>The string.</returns>
	public static string Format(byte[] input)
	{
		if (input == null || input.Length == 0)
			return string.Empty;

		AttributeSequence sequence = new AttributeSequence();
		Asn1DecodingStream.Decode(sequence, input);

		StringBuilder sb = new StringBuilder();
		bool first = true;
		// Walking backwards reverses the stored order, e.g. RDNs stored as [C, O, CN] come out as
		// CN, then O, then C.
		for (int i = sequence.Count - 1; i >= 0; i--)
		{
			if (first)
				first = false;
			else
				sb.Append(StringLookup.GetString(27109));

			sb.Append(FormatRDN(sequence[i]));
		}
		return sb.ToString();
	}

	private static string FormatRDN(AttributeSet rdn)
	{
		if (rdn.Count == 0)
			throw new FormatterException(StringLookup.GetString(97575));

		string separator = StringLookup.GetString(97707);
		StringBuilder sb = new StringBuilder();
		bool first = true;
		for (int i = 0; i < rdn.Count; i++)
		{
			if (first)
				first = false;
			else
				sb.Append(separator);

			sb.Append(FormatAVA(rdn[i]));
		}
		return sb.ToString();
	}

	private static string FormatAVA(AttributeEntry entry)
	{
		StringBuilder sb = new StringBuilder();
		OidInfo info = OidInfo.FromValue(entry.Oid.Value);
		sb.Append(info.DisplayName);
		sb.Append(StringLookup.GetString(97703));

		// Types whose display name contains the looked-up text, compared ignoring case, always go
		// to hex and never reach StringValue.
		if (info.DisplayName.IndexOf(StringLookup.GetString(97701), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			AppendHex(entry, sb);
			return sb.ToString();
		}

		string value = StringValue.Decode(entry.Value).Text;
		// A null Text means the value did not decode as a string, so hex is used instead.
		if (value == null)
			AppendHex(entry, sb);
		else
			sb.Append(QuoteValue(value));

		return sb.ToString();
	}

	private static void AppendHex(AttributeEntry entry, StringBuilder sb)
	{
		sb.Append('#');
		// BitConverter gives uppercase pairs joined by hyphens, e.g. {0x0A, 0xFF} gives "0A-FF".
		// The looked-up text is removed from that before it is appended.
		sb.Append(BitConverter.ToString(entry.Value).Replace(StringLookup.GetString(21872), ""));
	}

	private static string QuoteValue(string value)
	{
		bool quote = false;
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			// Any of these characters causes the whole value to be wrapped. Quotes and backslashes
			// inside are escaped with a backslash.
			if (c == '"' || c == ',' || c == '\\' || c == '+' || c == ';')
				quote = true;
		}

		if (quote)
			return StringLookup.GetString(97696) + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + StringLookup.GetString(97696);

		return value;
	}
}

internal class FormatterException : Exception
{
	public FormatterException(string message)
		: base(message)
	{ }

	public FormatterException(string message, Exception inner)
		: base(message, inner)
	{ }
}
