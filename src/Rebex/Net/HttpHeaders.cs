/*
 * Holds HTTP header fields as a case-insensitive multimap from name to an ordered list of values,
 * with constants for common names and tokens. The indexer reads the first value and replaces or
 * removes all values, while AddHeader appends one. The three virtual hooks run after the
 * dictionary has changed. ContainsToken is a standalone helper that finds a whole token inside a
 * header value.
 */
using System;
using System.Collections.Generic;

namespace Rebex.Net
{
	internal class HttpHeaders
	{
		public const string AcceptEncoding = "Accept-Encoding";
		public const string Authorization = "Authorization";
		public const string Basic = "Basic";
		public const string Digest = "Digest";
		public const string Connection = "Connection";
		public const string ContentLength = "Content-Length";
		public const string ContentType = "Content-Type";
		public const string Expect = "Expect";
		public const string Host = "Host";
		public const string Location = "Location";
		public const string TransferEncoding = "Transfer-Encoding";
		public const string UserAgent = "User-Agent";
		public const string Close = "close";
		public const string Chunked = "chunked";
		public const string KeepAlive = "keep-alive";
		internal static readonly Version Http10 = new Version(1, 0);
		internal static readonly Version Http11 = new Version(1, 1);
		private readonly Dictionary<string, List<string>> _headers;
		public string this[string name]
		{
			get
			{
				// Only the first value is returned. For example, after adding "a" then "b" under
				// one name, this returns "a".
				if (_headers.TryGetValue(name, out var value))
				{
					return value[0];
				}
				return null;
			}
			set
			{
				// Assigning null removes the name entirely. OnHeaderSet still runs, receiving
				// null.
				if (value == null)
				{
					_headers.Remove(name);
				}
				else
				{
					_headers[name] = new List<string>
					{
						value
					};
				}
				OnHeaderSet(name, value);
			}
		}

		public HttpHeaders()
		{
			// The comparer makes names that differ only in case share one list.
			_headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}

		public void ForEachHeader(Action<string, string> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(26626));
			}
			foreach (KeyValuePair<string, List<string>> header in _headers)
			{
				foreach (string item in header.Value)
				{
					action(header.Key, item);
				}
			}
		}

		public IList<string> GetValues(string name)
		{
			if (!_headers.TryGetValue(name, out List<string> value))
			{
				// A missing name yields an empty array. An existing name returns the stored list
				// itself, so changing that list changes these headers.
				return new string[0];
			}
			return value;
		}

		public void AddHeader(string name, string value)
		{
			// A null value is ignored without calling OnHeaderAdded, but empty strings are stored.
			if (value != null)
			{
				if (!_headers.TryGetValue(name, out List<string> values))
				{
					values = new List<string>();
					_headers.Add(name, values);
				}
				values.Add(value);
				OnHeaderAdded(name, value);
			}
		}

		public void ClearAll()
		{
			_headers.Clear();
			OnCleared();
		}

		protected virtual void OnHeaderAdded(string name, string value)
		{
		}

		protected virtual void OnHeaderSet(string name, string value)
		{
		}

		protected virtual void OnCleared()
		{
		}

		/// <summary>
		/// Returns true when token occurs in text with each side bounded by the string edge,
		/// whitespace or one of the separators. Empty text returns false; a null separators array
		/// means whitespace only.
		/// </summary>
		public static bool ContainsToken(string text, string token, StringComparison comparison, params char[] separators)
		{
			if (text == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(32405), StringLookup.GetString(32401));
			}
			if (token == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(26928), StringLookup.GetString(32401));
			}
			if (separators == null)
			{
				separators = new char[0];
			}
			int index;
			for (int start = 0; start < text.Length; start = index + 1)
			{
				index = text.IndexOf(token, start, comparison);
				if (index < 0)
				{
					return false;
				}
				// A match at index 0 needs no left boundary.
				if (index > 0)
				{
					bool separated = char.IsWhiteSpace(text[index - 1]);
					if (!separated)
					{
						foreach (char c in separators)
						{
							if (text[index - 1] == c)
							{
								separated = true;
								break;
							}
						}
					}
					if (!separated)
					{
						// The search resumes one character after a rejected match. For example,
						// "xupgrade" searched for "upgrade" rejects index 1, finds no further
						// match and returns false.
						continue;
					}
				}
				int end = index + token.Length;
				// Worked trace: "keep-alive, Upgrade" with token "upgrade", OrdinalIgnoreCase and
				// ',' matches at 12 after a space. It ends at 19, the text length, so the result
				// is true.
				if (end >= text.Length || char.IsWhiteSpace(text[end]))
				{
					return true;
				}
				char[] array = separators;
				foreach (char c2 in array)
				{
					if (text[end] == c2)
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
