/*
 * Writes data as base64 lines and reads back armored text blocks. Every decode entry point ends in
 * DecodeBlock, and byte input is first turned into text with TextEncodings.BinaryEncoding.
 * DecodeBlock checks the leading marker, the header line and a footer that matches it, and rejects
 * characters other than newline, tab and codes 32 to 127. It then splits off optional headers and
 * base64-decodes what remains.
 */
using System;
using System.IO;

static class PemEncoding
{
	public static void WriteArmored(Stream stream, byte[] data)
	{
		// Disposing the StreamWriter flushes it and also closes the given stream.
		using (StreamWriter streamWriter = new StreamWriter(stream))
			PemEncoding.WriteBase64Lines(streamWriter, data);
	}

	public static void WriteBase64Lines(StreamWriter writer, byte[] data)
	{
		// Each line encodes 48 input bytes, which is exactly 64 base64 characters, and the last
		// line may be shorter. Empty data writes no lines.
		for (int index = 0; index < data.Length; index += 48)
		{
			string str = Convert.ToBase64String(data, index, Math.Min(48, data.Length - index));
			writer.WriteLine(str);
		}
	}

	public static byte[] DecodeArmored(byte[] data, int length, out string label)
	{
		string headers;
		
		return PemEncoding.DecodeArmoredWithLabel(data, length, out label, out headers);
	}

	public static byte[] DecodeArmoredWithLabel(byte[] data, int length, out string label, out string headers)
	{
		string text = TextEncodings.BinaryEncoding.GetString(data, 0, length);
		
		return PemEncoding.DecodeBlock(text, out label, out headers);
	}

	public static byte[] DecodeText(string text)
	{
		string label;
		string headers;

		return PemEncoding.DecodeBlock(text, out label, out headers);
	}

	public static byte[] DecodeTextWithLabel(string text, out string label)
	{
		string headers;

		return PemEncoding.DecodeBlock(text, out label, out headers);
	}

	public static byte[] DecodeBlock(string text, out string label, out string headers)
	{
		if (text.StartsWith(StringLookup.GetString(68384), StringComparison.Ordinal))
		{
			string withoutReturns = text.Replace(StringLookup.GetString(8449), "");

			char[] nullChars = new char[1];
			string trimmed = withoutReturns.TrimEnd(nullChars).Trim();
			text = trimmed;
			// The newline is searched for only within 64 characters after position 11, so any
			// match is at 11 or later. The check against 8 therefore catches only -1, meaning no
			// newline was found.
			int lineEnd = text.IndexOf('\n', 11, 64);

			if (lineEnd < 8)
				throw new FormatException(StringLookup.GetString(129023));

			string header = text.Substring(11, lineEnd - 11);
			header = header.TrimEnd(new char[0]);

			if (!header.EndsWith(StringLookup.GetString(129000), StringComparison.Ordinal))
				throw new FormatException(StringLookup.GetString(129023));

			// The label is the header line minus its last five characters. The footer is rebuilt
			// from that label, so the header and footer labels must match exactly.
			label = header.Substring(0, header.Length - 5);
			string footer = StringLookup.GetString(70662) + label + StringLookup.GetString(129000);

			if (!text.EndsWith(footer, StringComparison.Ordinal))
				throw new FormatException(StringLookup.GetString(128994));

			for (int position = 0; position < text.Length; ++position)
			{
				int character = (int)text[position];

				if (character != 10 && character != 9 && (character < 32 || character > 127))
					throw new FormatException(StringUtilities.Format(StringLookup.GetString(128914), new object[] { character, position }));
			}

			// Drops footer.Length + 2 characters from the front and footer.Length from the end.
			// For example, a 30-character text with a 10-character footer keeps characters 12 to
			// 19.
			text = text.Substring(footer.Length + 2, text.Length - 2 - 2 * footer.Length);
			int separator = text.IndexOf(StringLookup.GetString(70992), StringComparison.Ordinal);

			// A separator found after position 0 splits the header lines from the body, and the 2
			// characters of the separator are skipped.
			if (separator > 0)
			{
				headers = text.Substring(0, separator).Trim();
				text = text.Substring(separator + 2);
			}
			else
				headers = null;
		}
		else
			throw new FormatException(StringLookup.GetString(128975));

		byte[] by;
		
		try
		{
			by = Convert.FromBase64String(text);
		}
		catch (FormatException ex)
		{
			// Base64 errors are rethrown as a FormatException that keeps the original as its inner
			// exception.
			throw new FormatException(StringLookup.GetString(23318), ex);
		}
		
		return by;
	}
}
