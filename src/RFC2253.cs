using System;
using System.Collections.Generic;

/// <summary>
/// Parser for DN formats according to X.500.
/// </summary>
internal class DistinguishedNameParser
{
	#region API

	/// <summary>
	/// Converts a string X.500 representation of a name to array of bytes.
	/// </summary>
	/// <param name="s">The string.</param>
	/// <returns>The byte array.</returns>
	public static byte[] Parse(string s)
	{
		// lexical analysys

		if (s == null)
			return new byte[0];

		if (s.Length == 0)
			return new byte[0]; // EMPTY

		// extract RDNs

		int index = FindUnquoted(s, ',', 0);
		int bound = 0;
		Stack<AttributeSet> rdns = new Stack<AttributeSet>();

		// The input is split on unquoted commas. Pieces are stacked so that popping reverses them:
		// the text lists the last RDN first, and DER stores it last. For example, "CN=a,O=b" is
		// encoded as O=b followed by CN=a.
		while (index >= bound)
		{
			rdns.Push(StringToRDN(s.Substring(bound, index - bound)));
			// Move past the separator and any spaces that start the next piece.
			bound = ConsumeWhitespace(s, index);
			index = FindUnquoted(s, ',', bound);
		}

		// The piece after the last comma. If it is empty, StringToRDN throws, so a trailing comma
		// is rejected.
		rdns.Push(StringToRDN(s.Substring(bound)));

		// build output Der

		AttributeSequence name = new AttributeSequence();
		while (rdns.Count > 0)
			name.Add(rdns.Pop());

		return DerWriter.Encode(name);

	}

	#endregion

	#region Utilities

	private static AttributeSet StringToRDN(string s)
	{
		if (s.Length == 0)
			throw new ParseException(StringLookup.GetString(95230));

		// allow ravd, e.g. cn=joe+mail=joe@example.com+street=123 Example Street,ou=Test

		int index = FindUnquoted(s, '+', 0);
		int bound = 0;
		AttributeSet rdn = new AttributeSet();

		// Unquoted '+' characters split one RDN into several attribute entries.
		while (index >= bound)
		{
			rdn.Add(StringToAVA(s.Substring(bound, index - bound)));
			bound = ConsumeWhitespace(s, index);
			index = FindUnquoted(s, '+', bound);
		}

		rdn.Add(StringToAVA(s.Substring(bound)));

		return rdn;
	}

	private static AttributeEntry StringToAVA(string s)
	{
		if (s.Length == 0)
			throw new ParseException(StringLookup.GetString(97372));


		int index = FindUnquoted(s, '=', 0);
		if (index < 0)
			throw new ParseException(StringLookup.GetString(97341));

		// end is the last non-space character, or one past a trailing backslash so that an escaped
		// space is kept. Leading spaces after '=' stay in the value.
		int end = GetValueEnd(s);
		if (end < 0)
			throw new ParseException(StringUtilities.Format(StringLookup.GetString(97426), new object[] { s.Substring(0, index) }));

		string type = s.Substring(0, index); // includes EXACTLY unecessary whitespace 
		string value = s.Substring(index + 1, end - index); // includes EXACTLY unecessary whitespace 

		// A type containing a dot is read as a numeric OID; any other type is looked up by name.
		OidInfo oid;
		// oid check
		if (type.IndexOf('.') >= 0)
		{
			// check if it is a dotted string, e.g. 2.5.4.3

			oid = OidInfo.FromValue(type);
		}
		else
		{
			// check if it is a literal string, e.g. CN (common name)

			oid = OidInfo.FromName(type);
		}

		return new AttributeEntry(oid.Oid, oid.EncodeValue(value));
	}

	private static int ConsumeWhitespace(string s, int i)
	{
		// i is at the separator, so scanning starts just after it.
		i++;
		while (i < s.Length && s[i] == ' ')
			i++;
		return i;
	}

	private static int GetValueEnd(string s)
	{
		int index, trueEnd = s.Trim().Length;
		if (trueEnd == 0)
			return -1; // no value

		// index cannot go below zero here, because the Trim check above guarantees a
		// non-whitespace character.
		for (index = s.Length - 1; index >= 0 && s[index] == ' '; index--)
			continue;

		if (s[index] == '\\')
			index++;

		return index;
	}

	private static int FindUnquoted(string s, char c, int bound)
	{
		// A bound past the end means there is no match.
		if (bound >= s.Length)
			return -1;

		int ind = bound;

		// determine quoted section for searching
		QuotedRange quotes = QuotedRange.Find(s, bound);

		while (true)
		{
			// search
			ind = s.IndexOf(c, ind);
			// A match at position 0 is returned without the escape check, since IsQuoted reads s[i
			// - 1].
			if (ind < 0 || ind == 0)
				return ind;

			// Once the search passes the current quoted section, move on to the next one.
			while (quotes != null && quotes.EndsBefore(ind))
				quotes = quotes.Next(s);

			// ...is escaped or inside a quoted part
			if (!IsQuoted(ind, s, quotes))
				return ind;

			ind++;
		}
	}

	private static bool IsQuoted(int i, string s, QuotedRange quotes)
	{
		// Only the single character before i is checked for a backslash.
		bool quoted = s[i - 1] == '\\';
		if (quotes != null)
			quoted |= quotes.Contains(i);
		return quoted;
	}

	#endregion Utilities
}

#region Exceptions

/// <summary>
/// The exception that is thrown when a syntax error is encountered while converting between X.500 string and binary representations.
/// </summary>
internal class ParseException : Exception
{
	/// <summary>
	/// Initializes a new instance of the <see cref="T:ParseException"/> class with a specified error message.
	/// </summary>
	/// <param name="message">A message that describes the error.</param>
	public ParseException(string message)
		: base(message)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="T:ParseException"/> class with a specified error message
	/// and a reference to the inner exception that is the cause of this exception.
	/// </summary>
	/// <param name="message">A message that describes the error.</param>
	/// <param name="inner">The exception that is the cause of the current exception. 
	/// If the innerException parameter is not a null reference, the current exception is raised in a 
	/// catch block that handles the inner exception.</param>
	public ParseException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
#endregion

#region Utility Class
/// <summary>
/// Inner utility class, not for others use.
/// </summary>
internal class QuotedRange
{
	int _start, _end;

	/// <summary>
	/// Finds the first quoted section starting at or after indexNow, or returns null if there is
	/// none. An opening quote with no closing quote throws.
	/// </summary>
	public static QuotedRange Find(string s, int indexNow)
	{
		int start = FindQuote(s, indexNow);
		if (start < 0)
			return null;

		QuotedRange f = new QuotedRange();
		f._start = start;
		f._end = FindQuote(s, f._start + 1);
		if (f._end <= f._start)
			throw new ParseException(StringLookup.GetString(97661));
		return f;
	}

	private static int FindQuote(string s, int begin)
	{
		if (begin >= s.Length)
			return -1;

		int q = begin;
		while (true)
		{
			q = s.IndexOf('"', q);
			// A quote is returned when it is neither escaped nor doubled. A doubled quote is
			// skipped as a pair.
			if (q < 0 || q == 0 ||
				q == s.Length - 1 && !IsEscaped(s, q) ||
				!IsDoubled(s, q) && !IsEscaped(s, q))
				return q;

			if (IsEscaped(s, q)) // \x
				q++;
			else if (IsDoubled(s, q)) // ""
				q += 2;
			else
				throw new ParseException(StringLookup.GetString(97584));

			// Skipping past the end means no quote was found.
			if (q >= s.Length)
				return -1;
		}
	}

	private static bool IsEscaped(string s, int pos)
	{
		int x = pos - 1;
		if (x >= 0)
			return s[x] == '\\'; // is escaped?
		return false;
	}

	private static bool IsDoubled(string s, int pos)
	{
		int x = pos + 1;
		if (x < s.Length)
			return s[x] == '"'; // is quote doubled?
		return false;
	}


	public bool Contains(int pos)
	{
		return _start <= pos && pos <= _end;
	}

	public bool EndsBefore(int pos)
	{
		return _end < pos;
	}

	public QuotedRange Next(string s)
	{
		return Find(s, _end + 1);
	}
}

#endregion
