/*
 * Builds a header value from a set of DecompressionMethods flags. It keeps the token paired with
 * each set flag in _encodings, in table order, and joins those tokens with a looked-up separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

internal static class DecompressionExtensions
{
	private static Func<Tuple<DecompressionMethods, string>, string> _nameSelector;
	private static Tuple<DecompressionMethods, string>[] _encodings = new Tuple<DecompressionMethods, string>[2]
	{
		new Tuple<DecompressionMethods, string>(DecompressionMethods.GZip, StringLookup.GetString(32442)),
		new Tuple<DecompressionMethods, string>(DecompressionMethods.Deflate, StringLookup.GetString(32437))
	};

	public static string ToHeaderValue(this DecompressionMethods methods)
	{
		string separator = StringLookup.GetString(27109);
		IEnumerable<Tuple<DecompressionMethods, string>> values = _encodings.Where((Tuple<DecompressionMethods, string> entry) => methods.HasFlag(entry.Item1));
		// The selector delegate is created on first use and cached in _nameSelector. With no
		// matching flag set, for example DecompressionMethods.None, the join yields an empty
		// string.
		Func<Tuple<DecompressionMethods, string>, string> selector = _nameSelector ?? (_nameSelector = GetName);
		return string.Join(separator, values.Select(selector).ToArray());
	}

	private static string GetName(Tuple<DecompressionMethods, string> entry)
	{
		return entry.Item2;
	}
}
