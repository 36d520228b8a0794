using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

	/// <summary>
	/// String helper methods.
	/// </summary>
	internal static class StringUtilities
	{
		/// <summary>
		/// Keep ChunkSize at half of BufferSize so a block of characters always fits the buffer it
		/// is written into.
		/// </summary>
		internal const int ChunkSize = 2048;
		internal const int BufferSize = 4096;

		/// <summary>
		/// Index 32 is the padding character, so a 5-bit value (0 to 31) never selects it. Only
		/// ConvertToBase32PadChunk writes it, through s_paddingBase32.
		/// </summary>
		private static char[] s_upperChars = { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z', '2', '3', '4', '5', '6', '7', '=' };
		/// <summary>
		/// Masks for the eight 5-bit digits of a 40-bit group, most significant first. Each mask
		/// matches a shift that starts at 35 and drops by 5 per digit.
		/// </summary>
		private static long[] s_copyMaskBase32 = { 0xF800000000L, 0x7C0000000L, 0x3E000000L, 0x1F00000L, 0xF8000L, 0x7C00L, 0x3E0L, 0x1FL };
		private static int s_firstCharBase32 = 'A';
		/// <summary>
		/// Subtracted from a digit character so that '2' maps to 26 and '7' maps to 31, following
		/// the 26 letters.
		/// </summary>
		private static int s_firstDigitBase32 = '2' - 26;
		private static char s_paddingBase32 = '=';

		#region Common

		/// <summary>
		/// Reverses the order of the characters in a string.
		/// </summary>
		/// <param name="source">The string to be reversed.</param>
		/// <returns>A new string containing the characters of <paramref name="source"/> are in the reverse order.</returns>
		public static string Reverse(this string source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			char[] ret = new char[source.Length];

			// j stays fixed at the last index, so i visits every character once. For "abc",
			// position 0 goes to 2, 1 to 1, and 2 to 0.
			for (int i = 0, j = source.Length - 1; i <= j; i++)
			{
				ret[j - i] = source[i];
			}

			return new string(ret);
		}

		/// <summary>
		/// Reports the zero-based index of the last occurrence of the specified character in this string.
		/// </summary>
		/// <param name="source">The string to search in.</param>
		/// <param name="value">A character to locate.</param>
		/// <returns>The last index position of <paramref name="value"/> if found;
		/// otherwise, -1.</returns>
		public static int LastIndexOfChar(string source, char value)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source", "Source string cannot be null.");
			}

			return source.LastIndexOf(value);
		}

		/// <summary>
		/// Reports the zero-based index of the last occurrence in this string of one or more characters specified in a Unicode array.
		/// </summary>
		/// <param name="source">The string to search in.</param>
		/// <param name="anyOf">An array containing one or more Unicode characters to seek.</param>
		/// <returns>The index position of the last occurrence in this instance where any character in <paramref name="anyOf"/> was found;
		/// otherwise, -1.</returns>
		public static int LastIndexOfAny(string source, params char[] anyOf)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source", "Source string cannot be null.");
			}

			return source.LastIndexOfAny(anyOf);
		}

		/// <summary>
		/// Reports the zero-based index of the first occurrence in this instance of any character in a specified array of Unicode characters.
		/// </summary>
		/// <param name="source">The string to search in.</param>
		/// <param name="anyOf">A Unicode character array containing one or more characters to seek.</param>
		/// <returns>The index of the first occurrence of any character in <paramref name="anyOf"/> if found;
		/// otherwise, -1.</returns>
		public static int IndexOfAny(string source, params char[] anyOf)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source", "Source string cannot be null.");
			}

			return source.IndexOfAny(anyOf);
		}

		/// <summary>
		/// Returns a value indicating whether a specified substring occurs within this string.
		/// </summary>
		/// <param name="source">The string to search in.</param>
		/// <param name="value">The string to seek.</param>
		/// <returns><c>true</c> if the <paramref name="value"/> parameter occurs within this string, or if <paramref name="value"/> is the empty string (""); otherwise, false.</returns>
		public static bool Contains(string source, string value)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source", "Source string cannot be null.");
			}

			return source.Contains(value);
		}

		/// <summary>
		/// Returns a value indicating whether a specified string occurs within a source string when using specified comparison rules.
		/// </summary>
		/// <param name="source">The string to search in.</param>
		/// <param name="value">The string to seek.</param>
		/// <param name="comparisonType">One of the enumeration values that specifies the rules to use when comparing source with value.</param>
		/// <returns><c>true</c> if the <paramref name="value"/> parameter occurs within this string, or if <paramref name="value"/> is the empty string (""); otherwise, false.</returns>
		public static bool ContainsComparison(string source, string value, StringComparison comparisonType)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source", "Source string cannot be null.");
			}

			return source.IndexOf(value, comparisonType) >= 0;
		}

		/// <summary>
		/// Indicates whether a specified string is null, empty, or consists only of white-space characters.
		/// </summary>
		/// <param name="source">The string to test.</param>
		/// <returns><c>true</c> if the source parameter is null, emptystring(""), or consists exclusively of white-space characters; otherwise, false.</returns>
		public static bool IsBlank(string source)
		{
			return string.IsNullOrWhiteSpace(source);
		}

		/// <summary>
		/// Invariant-culture string formatting.
		/// </summary>
		/// <param name="format">A composite format string.</param>
		/// <param name="args">An object array that contains zero or more objects to format.</param>
		/// <returns>A copy of format in which the format items have been replaced by the string representation of the corresponding objects in args.</returns>
		/// <remarks>
		/// See the <see href="http://msdn2.microsoft.com/library/system.string.format.aspx">String.Format</see>
		/// for details.
		/// </remarks>
		public static string FormatOptional(string format, params object[] args)
		{
			// In .Net CF, string with no substitution parmaters
			// cannot be formatted, if it contains formatting (yet useless) characters.
			// For example String.Format("100%") throws System.IndexOutOfRangeException.
			if (args == null || args.Length == 0)
			{
				return format;
			}

			return String.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>
		/// Concatenates the specified strings.
		/// </summary>
		/// <param name="strings">The strings to concatenate.</param>
		/// <returns>Concatenation of all elements.</returns>
		public static string ConcatAll(params string[] strings)
		{
			if (strings == null)
			{
				throw new ArgumentNullException("strings");
			}

			return string.Concat(strings);
		}

		/// <summary>
		/// Invariant-culture string formatting.
		/// </summary>
		/// <param name="objects">The objects to concatenate.</param>
		/// <returns>Concatenation of all elements, each one followed by a space.</returns>
		/// <remarks>An invariant culture-based human-readable representation of passed elements.</remarks>
		public static string JoinFormatted(params object[] objects)
		{
			if (objects == null)
			{
				throw new ArgumentNullException("objects");
			}

			StringBuilder sb = new StringBuilder();
			foreach (object o in objects)
			{
				// ignore null values
				if (o != null)
				{
					// Each non-null value is followed by a space, so the result ends with a
					// trailing space unless nothing was appended.
					sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0} ", o);
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Invariant-culture string formatting.
		/// </summary>
		/// <param name="format">A composite format string.</param>
		/// <param name="args">An object array that contains zero or more objects to format.</param>
		/// <returns>A copy of format in which the format items have been replaced by the string representation of the corresponding objects in args.</returns>
		/// <remarks>
		/// See the <see href="http://msdn2.microsoft.com/library/system.string.format.aspx">String.Format</see>
		/// for details.
		/// </remarks>
		public static string Format(string format, params object[] args)
		{
			return String.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>
		/// Replaces all occurrences of specified strings in the source string with other strings.
		/// </summary>
		/// <param name="source">The source string.</param>
		/// <param name="oldValue">Specifies strings which will be replaced.</param>
		/// <param name="newValue">Specifies strings with which all occurrences of <paramref name="oldValue"/> will be replaced.</param>
		/// <returns>The result of the replacement operation.</returns>
		public static string ReplaceText(string source, string oldValue, string newValue)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source", "Source string cannot be null.");
			}

			return source.Replace(oldValue, newValue);
		}

		/// <summary>
		/// Converts character to lowercase using Invariant culture.
		/// </summary>
		/// <param name="c">Character to convert.</param>
		/// <returns>Lowercase representative of passed character.</returns>
		public static char ToLowerChar(char c)
		{
			return char.ToLower(c, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts character to uppercase using Invariant culture.
		/// </summary>
		/// <param name="c">Character to convert.</param>
		/// <returns>Uppercase representative of passed character.</returns>
		public static char ToUpperChar(char c)
		{
			return char.ToUpper(c, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Tests if substring matches the substring in the parent string.
		/// </summary>
		/// <param name="value">The source string, which is searched for the substring.</param>
		/// <param name="start">The starting position of the substring within the source string.</param>
		/// <param name="s">The substring to search.</param>
		/// <returns><c>True</c> if the <b>s</b> string occurs in the <b>value</b> at the index of <b>start</b>; otherwise, <c>false</c>.</returns>
		private static bool StartsWith(string value, int start, string s)
		{
			// Checking the length first keeps the character loop from indexing past the end of
			// value.
			int length = start + s.Length;
			// can the remainder of <c>value</c> fit <c>s</c>?
			if (length > value.Length)
			{
				return false;
			}

			for (int i = 0; i < s.Length; i++)
			{
				// compare characters one-by-one.
				if (value[start + i] != s[i])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parses a string of two-digit hexadecimal values separated by single delimiter characters.
		/// </summary>
		/// <param name="s">The string to convert.</param>
		/// <returns>The array containing converted bytes.</returns>
		public static byte[] ParseDelimitedHex(string s)
		{
			if (s == null)
			{
				throw new ArgumentNullException("s", "Source string cannot be null.");
			}

			if (s.Length == 0)
			{
				return new byte[0];
			}

			// Each byte takes two hex digits plus one delimiter, and the last byte has no
			// delimiter. For "AB-CD" (length 5), 5 / 3 + 1 gives 2 bytes.
			byte[] bytes = new byte[s.Length / 3 + 1];

			// Parsing steps over exactly one delimiter character at a time, whatever that
			// character is.
			for (int index = 0, offset = 0; index < bytes.Length; offset += 3)
			{
				bytes[index] = Convert.ToByte(s.Substring(offset, 2), 16);
				index++;
			}

			return bytes;
		}

		/// <summary>
		/// Converts the string to a 32-bit signed integer.
		/// </summary>
		public static bool TryParseInt(string s, out int value)
		{
			return int.TryParse(s, out value);
		}

		/// <summary>
		/// Converts the string to a 64-bit signed integer.
		/// </summary>
		public static bool TryParseLong(string s, out long value)
		{
			return long.TryParse(s, out value);
		}

		/// <summary>
		/// Converts the string to a date and time.
		/// </summary>
		public static bool TryParseDate(string s, out DateTime value)
		{
			return DateTime.TryParse(s, out value);
		}

		/// <summary>
		/// Converts the string to an enumeration value.
		/// </summary>
		public static bool TryParseEnum<T>(string s, bool ignoreCase, out T value) where T : struct
		{
			return Enum.TryParse<T>(s, ignoreCase, out value);
		}
		#endregion
		#region Base32 parsing

		/// <summary>
		/// Converts an array of 8-bit unsigned integers to its Base32 equivalent string representation.
		/// </summary>
		/// <param name="bytes">An array of 8-bit unsigned integers.</param>
		/// <returns>The string representation in Base32 of elements of <paramref name="bytes"/>.</returns>
		/// <remarks>
		/// Base32 encoding encodes each 5 bytes of input into 8 ASCII characters, padded with '=' if necessary.
		/// </remarks>
		public static string ToBase32(byte[] bytes)
		{
			return ToBase32WithOptions(bytes, Base32Options.None);
		}

		/// <summary>
		/// Converts an array of 8-bit unsigned integers to its Base32 equivalent string representation.
		/// </summary>
		/// <param name="bytes">An array of 8-bit unsigned integers.</param>
		/// <param name="options">Specifies options for conversion.</param>
		/// <returns>The string representation in Base32 of elements of <paramref name="bytes"/>.</returns>
		/// <remarks>
		/// Base32 encoding encodes each 5 bytes of input into 8 ASCII characters, padded with '=' if necessary.
		/// </remarks>
		public static string ToBase32WithOptions(byte[] bytes, Base32Options options)
		{
            if (bytes == null)
            {
				if ((options & Base32Options.AllowZero) != 0)
				{
					// A null input with AllowZero returns a fixed lookup string instead of
					// throwing.
					return StringLookup.GetString(125152);
				}

                throw new ArgumentNullException("bytes");
            }

			StringBuilder sb = new StringBuilder();

			using (var stream = new System.IO.MemoryStream(bytes))
			{
				while (true)
				{
					// each five bytesinput maps to eight bytes of output
					byte[] chunk = new byte[5];

					// A short read can only happen at the end of a MemoryStream, so a partial
					// chunk is always the last one.
					int read = stream.Read(chunk, 0, chunk.Length);
					if (read == 0)
					{
						break;
					}

					// must be last chunk, because of padding
					if (read != chunk.Length)
					{
						ConvertToBase32PadChunk(chunk, read, sb);
						break;
					}

					ConvertToBase32Chunk(chunk, sb);
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Converts an array of 5 bytes into an equivalent Base32 string representation.
		/// </summary>
		/// <param name="chunk">Data to convert.</param>
		/// <param name="sb">Destination.</param>
		private static void ConvertToBase32Chunk(byte[] chunk, StringBuilder sb)
		{
			// The five bytes are packed big-endian into the low 40 bits of value.
			long value = chunk[0];
			for (int octet = 1; octet < 5; octet++)
			{
				value = (value << 8) + chunk[octet];
			}

			// 8 digits, 5 bits each
			int shift = 35;
			for (int digit = 0; digit < 8; digit++)
			{
				// Digit 0 uses mask 0xF800000000 with shift 35, giving bits 39 to 35. Digit 7 uses
				// mask 0x1F with shift 0.
				int index = (int)((value & s_copyMaskBase32[digit]) >> shift);
				sb.Append(s_upperChars[index]);
				shift -= 5;
			}
		}

		/// <summary>
		/// Converts a less than five bytes into an equivalent string representation and applies padding.
		/// </summary>
		/// <param name="chunk">Data to convert.</param>
		/// <param name="length">Amount of data to convert.</param>
		/// <param name="sb">Destination.</param>
		private static void ConvertToBase32PadChunk(byte[] chunk, int length, StringBuilder sb)
		{
			long value = 0;
			// All five byte positions are shifted in, and missing bytes stay zero. This keeps the
			// data in the same top-aligned 40-bit layout as a full chunk.
			for (int offset = 0; offset < 5; offset++)
			{
				if (offset > 0)
				{
					value <<= 8;
				}

				// don't write to tail
				if (offset < length)
				{
					value += chunk[offset];
				}
			}

			// Counts the real input bits; any digit that starts at or beyond that count becomes
			// padding. For 1 byte, bits is 8: digits at 0 and 5 are written, then six '=' follow.
			// For 3 bytes, bits is 24: five digits are written, then three '='.
			int bits = length << 3;
			int index = 0;
			int shift = 35;
			for (int consumed = 0; consumed < 40; consumed += 5)
			{
				if (consumed < bits)
				{
					int i = (int)((value & s_copyMaskBase32[index]) >> shift);
					sb.Append(s_upperChars[i]);
				}
				else
				{
					// padding
					sb.Append(s_paddingBase32);
				}

				shift -= 5;

				// outer index
				index++;
			}
		}

		/// <summary>
		/// Converts the Base32 string to an array of 8-bit words using non-broken, but not-RFC-compilant method.
		/// </summary>
		/// <param name="s">The string to convert.</param>
		/// <returns>The array containing converted words.</returns>
		public static byte[] FromBase32(string s)
		{
			return FromBase32WithOptions(s, Base32Options.None);
		}

		/// <summary>
		/// Converts the Base32 string to an array of 8-bit unsigned integers using non-broken, but not-RFC-compilant method.
		/// </summary>
		/// <param name="s">The string to convert.</param>
		/// <param name="options">Conversion options.</param>
		/// <returns>The array containing converted words.</returns>
		public static byte[] FromBase32WithOptions(string s, Base32Options options)
		{
			if (s == null)
			{
				if ((options & Base32Options.AllowZero) != 0)
				{
					return new byte[0];
				}

				throw new ArgumentNullException("s");
			}

			// An empty string decodes to an empty array whatever the options are.
			if (s.Length == 0)
			{
				return new byte[0];
			}

			// compatibility with old parsing method
			if (s.Length == 1)
			{
				// A single character is accepted only with AllowZero; any other length that is not
				// a multiple of 8 is rejected below.
				if ((options & Base32Options.AllowZero) == 0)
				{
					throw new FormatException(StringLookup.GetString(125779));
				}

				// 0
				if (s[0] == '0')
				{
					return null;
				}
			}

			// each block must have exact number of characters
			if ((s.Length & 7) > 0)
			{
				throw new FormatException(StringLookup.GetString(125779));
			}

			List<byte> bytes = new List<byte>();
			for (int offset = 0; offset < s.Length; offset += 8)
			{
				ConvertFromBase32(s.Substring(offset, 8), bytes);
			}

			return bytes.ToArray();
		}

		/// <summary>
		/// Converts 8 characters of Base32 encode value to an array of bytes.
		/// </summary>
		/// <param name="s">Data to convert.</param>
		/// <param name="data">Destination.</param>
		private static void ConvertFromBase32(string s, List<byte> data)
		{
			long value = 0;

			// count padding
			int paddingAt = s.IndexOf(s_paddingBase32);

			// count bytes
			int count;
			// These are the only padding positions an encoder can produce. Padding at 2 gives 1
			// byte, 4 gives 2, 5 gives 3, 7 gives 4, and no padding gives all 5. Any other
			// position is rejected.
			switch (paddingAt)
			{
				case -1: count = 5; break;
				case 2: count = 1; break;
				case 4: count = 2; break;
				case 5: count = 3; break;
				case 7: count = 4; break;
				default:
					throw new FormatException(StringLookup.GetString(125814));
			}

			// Padding characters are neither letters nor digits, so their 5-bit slot stays zero.
			// The value still ends up 40 bits wide.
			for (int i = 0; i < s.Length; i++)
			{
				// reserve additional 5 bits
				if (i > 0)
				{
					value <<= 5;
				}

				if ((s[i] >= 'A') && (s[i] <= 'Z'))
				{
					value += s[i] - s_firstCharBase32;
				}
				else if ((s[i] >= '2') && (s[i] <= '7'))
				{
					value += s[i] - s_firstDigitBase32;
				}
				else if (Char.IsLetterOrDigit(s[i]))
				{
					throw new FormatException(StringLookup.GetString(125779));
				}
			}

			// octets in input
			int shift = 32;
			for (int chunk = 0; chunk < count; chunk++)
			{
				// Stopping at count drops the zero bits that padding contributed.
				data.Add((byte)((value >> shift) & 0xFF));
				shift -= 8;
			}
		}

		#endregion

		#region Text streaming

		/// <summary>
		/// Reads the remaining data of a stream and decodes it into a string using specified text encoding.
		/// </summary>
		/// <param name="origin">Stream to read from.</param>
		/// <param name="encoding">The encoding scheme to use.</param>
		/// <returns>The decoded text.</returns>
		internal static string ReadAllText(Stream origin, Encoding encoding)
		{
			if (origin == null)
			{
				throw new ArgumentNullException("origin");
			}

			if (encoding == null)
			{
				throw new ArgumentNullException("encoding");
			}

			// create decoder
			Decoder decoder = encoding.GetDecoder();

			StringBuilder text = new StringBuilder();

			// read 4 KB blocks
			const int blockSize = 4 * 1024;
			byte[] chunk = new byte[blockSize];
			// The buffer is sized for the largest decode of a full block, so GetChars never runs
			// out of room.
			char[] decoded = new char[encoding.GetMaxCharCount(chunk.Length)];

			int read;
			while ((read = origin.Read(chunk, 0, chunk.Length)) > 0)
			{
				int count;

				try
				{
					count = decoder.GetChars(chunk, 0, read, decoded, 0);
				}
				catch (DecoderFallbackException ex)
				{
					// Fallback failures are wrapped so callers see one exception type for bad
					// stream content.
					throw new InvalidOperationException("Decoding of the stream failed. " + ex.Message, ex);
				}

				text.Append(decoded, 0, count);
			}

			return text.ToString();
		}

		/// <summary>
		/// Converts a string into a data of a stream using specified text encoding.
		/// </summary>
		/// <param name="s">The string to encode.</param>
		/// <param name="stream">Stream to write to.</param>
		/// <param name="encoding">The encoding scheme to use.</param>
		/// <remarks>
		/// The stream position is left at end of data.
		/// </remarks>
		public static void WriteAllText(string s, Stream stream, Encoding encoding)
		{
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

			if (encoding == null)
			{
				throw new ArgumentNullException("encoding");
			}

			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			// create encoder
			Encoder encoder = encoding.GetEncoder();

			// write 2 KB blocks
			const int blockSize = 2 * 1024;

			// Sized for the worst case of a full block, so GetBytes always fits in encoded.
			byte[] encoded = new byte[encoding.GetMaxByteCount(blockSize)];
			char[] block = new char[blockSize];

            // read is the smaller of the block size and the remaining characters. The loop ends
            // when nothing is left, so an empty string writes nothing.
            for (int processed = 0, read = 0; (read = Math.Min(blockSize, s.Length - processed)) > 0; )
            {
                // copy data
				for (int index = 0; index < read; index++)
				{
					block[index] = s[processed++];
				}

				int count;

				try
				{
					count = encoder.GetBytes(block, 0, read, encoded, 0, false);
				}
				catch (EncoderFallbackException ex)
				{
					throw new InvalidOperationException("Encoding to the stream failed. " + ex.Message, ex);
				}

				stream.Write(encoded, 0, count);
			}
		}
		#endregion

        /// <summary>
        /// Converts the Base16 (HexString) string to an array of 8-bit words using non-broken method.
        /// </summary>
        /// <param name="s">The string to convert.</param>
        /// <returns>The array containing converted words.</returns>
        public static byte[] HexToBytes(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s", "Source string cannot be null.");
            }

            List<byte> bytes = new List<byte>();

            // Only whole two-character pairs are read, so a trailing odd character is ignored. For
            // "ABC", the result is a single byte, 0xAB.
            for (int offset = 0; offset < s.Length / 2; offset += 1)
            {
                bytes.Add(Convert.ToByte(s.Substring(offset * 2, 2), 16));
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Converts an array of 8-bit unsigned integers to its Base16 equivalent string representation.
        /// </summary>
        /// <param name="bytes">An array of 8-bit unsigned integers.</param>
        /// <returns>The string representation in Base16 of elements of <paramref name="bytes"/>.</returns>
        public static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();

            for (int offset = 0; offset < bytes.Length; offset += 1)
            {
                StringBuilderExtensions.AppendFormatted(sb, "{0:X2}", bytes[offset]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Converts the Base16 string to a single 8-bit value.
        /// </summary>
        /// <param name="s">The string to convert.</param>
        /// <param name="value">The converted value.</param>
        /// <returns>True is converted successfully.</returns>
        public static bool TryParseHexByte(string s, out byte value)
        {
            // Every character must be a hex digit before the value is parsed, so invalid
            // characters give false instead of an exception.
            for (int offset = 0; offset < s.Length; offset++)
            {
                if ((s[offset] >= 'a') && (s[offset] <= 'f') ||
                    (s[offset] >= 'A') && (s[offset] <= 'F') ||
                    (s[offset] >= '0') && (s[offset] <= '9'))
                    continue;
                value = 0;
                return false;
            }

            return byte.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

		/// <summary>
		/// Defines options for Base32 conversions.
		/// </summary>
		[Flags]
		public enum Base32Options
		{
			/// <summary>
			/// Default value.
			/// </summary>
			None = 0,

			/// <summary>
			/// Indicates that a missing input or a single '0' character is accepted.
			/// </summary>
			AllowZero = 1,
		}
    }
