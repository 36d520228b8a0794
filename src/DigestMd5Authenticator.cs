/*
 * Builds a Digest-MD5 client reply from a server challenge and later checks the server's proof.
 * The constructor optionally Base64-decodes the challenge, parses its name=value directives into a
 * dictionary and draws a random client nonce. BuildResponse reads directives through
 * GetChallengeValue, lets CalculateResponse hash the credentials and digest URI, and joins the
 * fields. CalculateResponse also stores the proof the server should send back, so
 * VerifyServerResponse is only meaningful after a reply has been built.
 */
#region Using Directives

	using System;
	using System.Text;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Security.Cryptography;

	using Rebex.Security.Cryptography;

#endregion

	/// <summary>
	/// Represents digest authentication response.
	/// </summary>
	internal class DigestMd5Authenticator {

		public const string Latin1EncodingMessage = "Digest-MD5 credentials cannot be fully encoded using Latin-1 and the server doesn't support any other encoding.";
		public const string NoKnownQopMessage = "Server offers no recognizable Digest-MD5 quality-of-protection value.";

		/// <summary>
		/// Directive values keyed by invariant upper-cased name, filled once by ParseChallenge; a
		/// name repeated in the challenge makes Dictionary.Add throw ArgumentException.
		/// </summary>
		Dictionary<string, string> _directives;

		readonly HashComputer2 hashFunc;

		readonly bool isBase64Encoded;

		public DigestMd5Authenticator(string challenge, string name)
			: this(challenge, name, true) { }

		readonly string challengeString = "";
		readonly string credentialsName = "";
		readonly string clientNonce = "";
		/// <summary>
		/// Overwritten by every CalculateResponse call, so only the most recently built reply can
		/// be verified.
		/// </summary>
		string expectedServerProof = "";

		public DigestMd5Authenticator(string challenge, string name, bool isBase64Encoded) {

			this.isBase64Encoded = isBase64Encoded;

			byte[] buffer;
			if (isBase64Encoded) {
				buffer = Convert.FromBase64String(challenge);
				// ConvertToString maps each byte to the char of the same code, so the decoded
				// bytes survive as chars 0 to 255 with no text decoding.
				this.challengeString = ConvertToString(buffer);
			} else {
				this.challengeString = challenge;
			}

			_directives = new Dictionary<string, string>();

			ParseChallenge();

			credentialsName = name;

			hashFunc = new HashComputer2(HashingAlgorithmId.MD5);

			// Eight random bytes are formatted the way CalculateHashString formats a digest,
			// giving a lower-case client nonce that is fixed for this instance and reused by every
			// reply.
			byte[] nonceBytes = new byte[8];
			FeatureFlags2.CreateRandomGenerator().GetBytes(nonceBytes);

			clientNonce = BitConverter.ToString(nonceBytes).Replace(StringLookup.GetString(21872), "").ToLower(CultureInfo.InvariantCulture);
		}

		public string CreateResponse(string userName, string password) {
			// SASL-style reply: a null digest URI makes BuildResponse derive the URI from
			// credentialsName and the realm, and httpStyle false lets SelectQop pick qop from the
			// server's offer.
			return BuildResponse(userName, password, StringLookup.GetString(75703), null, StringLookup.GetString(75690), false);
		}

		/// <summary>
		/// Directives absent from the challenge read as empty and their fields are left out, while
		/// the username and response fields are always written.
		/// </summary>
		public string BuildResponse(string userName, string password, string method, string digestUri, string uriDirective, bool httpStyle) {

			StringBuilder builder = new StringBuilder();

			string charset = GetChallengeValue(StringLookup.GetString(73823));
			string authorizationId = GetChallengeValue(StringLookup.GetString(73815));
			string realm = GetChallengeValue(StringLookup.GetString(73807));
			string nonce = GetChallengeValue(StringLookup.GetString(73801));
			string cnonce = clientNonce;
			// In HTTP style qop is fixed to the same value SelectQop falls back to, ignoring what
			// the server offers.
			string qop = httpStyle ? StringLookup.GetString(73795) : SelectQop();
			string uri = digestUri != null ? digestUri : credentialsName + StringLookup.GetString(24508) + realm;
			string nc = StringLookup.GetString(73854);
			string extra = GetChallengeValue(StringLookup.GetString(73845));
			string algorithm = GetChallengeValue(StringLookup.GetString(8559));

			string response = CalculateResponse(userName, password, qop, method, uri, httpStyle);

			if (charset.Length > 0)
				builder.Append(StringLookup.GetString(73838) + charset + StringLookup.GetString(27109));

			builder.Append(StringLookup.GetString(73829) + userName + StringLookup.GetString(97696));

			if (realm.Length > 0)
				builder.Append(StringLookup.GetString(73754) + realm + StringLookup.GetString(97696));

			if (nonce.Length > 0)
				builder.Append(StringLookup.GetString(73744) + nonce + StringLookup.GetString(97696));

			if (uri.Length > 0)
				builder.Append(StringLookup.GetString(27109) + uriDirective + StringLookup.GetString(73734) + uri + StringLookup.GetString(97696));

			if (algorithm.Length > 0)
				builder.Append(StringLookup.GetString(73731) + algorithm + StringLookup.GetString(97696));

			builder.Append(StringLookup.GetString(73781) + response + StringLookup.GetString(97696));

			if (qop.Length > 0)
				builder.Append(StringLookup.GetString(73768) + qop + StringLookup.GetString(97696));

			if (nc.Length > 0)
				builder.Append(StringLookup.GetString(73760) + nc);

			if (cnonce.Length > 0)
				builder.Append(StringLookup.GetString(73946) + cnonce + StringLookup.GetString(97696));

			if (authorizationId.Length > 0)
				builder.Append(StringLookup.GetString(73935) + authorizationId + StringLookup.GetString(97696));

			if (extra.Length > 0)
				builder.Append(StringLookup.GetString(73923) + extra + StringLookup.GetString(97696));

			if (isBase64Encoded)
				return EncodeBase64(builder.ToString());

			return builder.ToString();
		}

		/// <summary>
		/// Returns the first entry of preferred found among the server's offered tokens, split on
		/// whitespace and commas with case-sensitive matching; empty tokens from adjacent
		/// separators never match. When nothing is offered or nothing matches, the default held in
		/// result is returned.
		/// </summary>
		internal string SelectQop() {

			string result = StringLookup.GetString(73795);
			string supportedQop = GetChallengeValue(StringLookup.GetString(73976));

			if (supportedQop.Length == 0)
				return result;

			string[] offered = supportedQop.Split(new char[] { ' ', ',', '\t', '\r', '\n' });
			string[] preferred = new string[] { StringLookup.GetString(73972), StringLookup.GetString(73795) };

			for (int i = 0; i < preferred.Length; i++) {
				if (Array.IndexOf(offered, preferred[i]) >= 0) {
					result = preferred[i];
					break;
				}
			}

			return result;
		}

		private string EncodeBase64(string authorizationData) {

			string charset = GetChallengeValue(StringLookup.GetString(73823));
			// Only whether the charset directive is non-empty matters; its value is not used to
			// pick the encoding.
			string encodingName = charset.Length == 0 ? StringLookup.GetString(48213) : StringLookup.GetString(45931);
			Encoding encoding = TextEncodings.GetEncodingByName(encodingName);

			var dt = encoding.GetBytes(authorizationData);
			return Convert.ToBase64String(dt, 0, dt.Length);
		}

		private static string CalculateHashString(byte[] hash) {

			return BitConverter.ToString(hash).Replace(StringLookup.GetString(21872), "").ToLower(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A1 hashes user:realm:password; when the algorithm directive matches a looked-up name,
		/// ignoring case, that digest is rehashed with nonce, cnonce and any authorization id, as
		/// raw byte-valued chars in SASL style or as hex in HTTP style. The response hashes HA1,
		/// nonce, nc, cnonce, qop and HA2.
		/// </summary>
		private string CalculateResponse(string userName, string password, string qop,
			string method, string digestUri, bool httpStyle) {

			string colon = StringLookup.GetString(29297);

			string authorizationId = GetChallengeValue(StringLookup.GetString(73815));
			string realm = GetChallengeValue(StringLookup.GetString(73807));
			string nonce = GetChallengeValue(StringLookup.GetString(73801));
			string cnonce = clientNonce;
			string nc = StringLookup.GetString(73854);
			string algorithm = GetChallengeValue(StringLookup.GetString(8559));

			// EncodeCredential returns byte-valued chars, so StringToBytes below recovers exactly
			// the encoded bytes.
			userName = EncodeCredential(userName);
			password = EncodeCredential(password);

			string a1buf = userName + colon + realm + colon + password;
			byte[] a1 = hashFunc.ComputeHash(StringToBytes(a1buf));

			if (string.Compare(algorithm, StringLookup.GetString(73963), StringComparison.OrdinalIgnoreCase) == 0) {

				if (httpStyle)
					a1buf = CalculateHashString(a1) + colon + nonce + colon + cnonce;
				else
					a1buf = ConvertToString(a1) + colon + nonce + colon + cnonce;

				if (authorizationId.Length > 0)
					a1buf = a1buf + colon + authorizationId;

				a1 = hashFunc.ComputeHash(StringToBytes(a1buf));
			}

			string ha1 = CalculateHashString(a1);

			string a2buf;
			string responseAuthA2;
			string qopLower = qop.ToLower(CultureInfo.InvariantCulture);
			// Only the two looked-up qop values append a suffix to A2; any other value, including
			// the default, hashes method and URI alone.
			if (qopLower == null || qopLower == StringLookup.GetString(73795) ||
				(qopLower != StringLookup.GetString(73972) && qopLower != StringLookup.GetString(73954))) {
				a2buf = method + colon + digestUri;
				// The server proof uses the same A2 with an empty method, so it starts with the
				// colon.
				responseAuthA2 = colon + digestUri;
			} else {
				a2buf = method + colon + digestUri + StringLookup.GetString(73880);
				responseAuthA2 = colon + digestUri + StringLookup.GetString(73880);
			}

			a2buf = CalculateHashString(hashFunc.ComputeHash(StringToBytes(a2buf)));
			responseAuthA2 = CalculateHashString(hashFunc.ComputeHash(StringToBytes(responseAuthA2)));

			string response = ha1 + colon + nonce + colon + nc + colon + cnonce + colon + qop + colon + a2buf;
			response = CalculateHashString(hashFunc.ComputeHash(StringToBytes(response)));

			// expected value of the server's response proof
			this.expectedServerProof = ha1 + colon + nonce + colon + nc + colon + cnonce + colon + qop + colon + responseAuthA2;
			this.expectedServerProof = CalculateHashString(hashFunc.ComputeHash(StringToBytes(this.expectedServerProof)));

			return response;
		}

		private string EncodeCredential(string value) {

			Encoding encoding = TextEncodings.GetEncodingByName(StringLookup.GetString(48213));
			byte[] dt = encoding.GetBytes(value);
			string roundTrip = encoding.GetString(dt, 0, dt.Length);

			// If the value survives a round trip through the fixed encoding, its bytes are used.
			// Otherwise the bytes of the charset encoding are used, but only when the server named a charset.
			if (roundTrip == value)
				return ConvertToString(dt);

			if (GetChallengeValue(StringLookup.GetString(73823)).Length > 0)
				return ConvertToString(TextEncodings.GetEncodingByName(StringLookup.GetString(45931)).GetBytes(value));

			throw new CryptographicException(StringLookup.GetString(73910));
		}

		/// <summary>
		/// Base64-decodes the reply (Convert throws FormatException on bad input), finds a
		/// looked-up marker, then the next looked-up separator searching from seven characters past
		/// the marker's start, and compares everything after that separator ordinally with
		/// expectedServerProof; a missing marker or separator yields false.
		/// </summary>
		public bool VerifyServerResponse(string responseAuth) {

			byte[] dt = Convert.FromBase64String(responseAuth);
			string recvHash = ConvertToString(dt);

			int start = recvHash.IndexOf(StringLookup.GetString(73990));

			if (start < 0)
				return false;

			start = recvHash.IndexOf(StringLookup.GetString(97703), start + 7);

			if (start < 0)
				return false;

			string proof = recvHash.Substring(start + 1);

			// Returns false unless CalculateResponse has already run, because expectedServerProof
			// starts empty.
			return proof == this.expectedServerProof;
		}

		/// <summary>
		/// Both stored and queried names are upper-cased invariantly, so lookup ignores case; a
		/// missing directive yields an empty string, never null, which lets callers test Length
		/// directly.
		/// </summary>
		internal string GetChallengeValue(string directive) {

			directive = directive.ToUpper(CultureInfo.InvariantCulture);

			if (_directives.ContainsKey(directive))
				return _directives[directive];

			return "";
		}

		/*
		 * Parse a data string which contains name=value header fields with
		 * quoted strings.
		 */
		private void ParseChallenge() {

			// Walks name=value pairs; a quoted value ends at its closing quote and an unquoted one
			// at the next looked-up separator or the string end. Parsing stops quietly at the
			// first malformed pair (no '=', empty name, nothing after '=', unclosed quote),
			// keeping the pairs already stored.
			int start = 0, end, pos;

			do {

				pos = this.challengeString.IndexOf('=', start);
				// Also catches '=' at the very start of a segment, which would give an empty name.
				if (pos <= start)
					return;

				string name = this.challengeString.Substring(start, pos - start).Trim();

				if (pos + 1 >= challengeString.Length)
					return;

				string value;
				if (challengeString[pos + 1] == '"') {
					end = GetQuotedString(challengeString, pos + 1, out value);
					if (end < 0) {
						return;
					}
				} else {
					int valueStart = pos + 1;
					end = challengeString.IndexOf(StringLookup.GetString(14358), valueStart);
					if (end < 0)
						end = challengeString.Length;

					value = challengeString.Substring(valueStart, end - valueStart).Trim();
				}

				_directives.Add(name.ToUpper(CultureInfo.InvariantCulture), value);

				// When no further separator is found IndexOf returns -1, so start becomes 0 and the
				// loop ends.
				start = challengeString.IndexOf(StringLookup.GetString(14358), end) + 1;
			} while (start > 0);
		}

		/* 
		 * Extract a quoted string from data. Returns the position of the closing quote.
		 */
		private int GetQuotedString(string data, int start, out string dest) {

			// Returns the closing quote's index, or -1 if the value is unterminated. A quote right
			// after a backslash counts as escaped: for "a\"b" at start 0 the quote at 3 is
			// skipped, 5 closes it, and the raw a\"b unescapes to a"b.
			dest = null;

			// beginning must be a quote
			char c = data[start];
			if (c != '"') {

				string format = StringLookup.GetString(74046);
				throw new InvalidOperationException(StringUtilities.Format(format, new object[] { start }));
			}

			// find a quote
			int valueStart = start + 1;

			if (valueStart >= data.Length)
				return -1;

			int end = data.IndexOf('"', valueStart);

			if (end < 0)
				return -1;

			while (challengeString[end - 1] == '\\') {

				if (end + 1 >= challengeString.Length)
					return -1;

				end = challengeString.IndexOf('"', end + 1);

				if (end < 0)
					return -1;
			}

			dest = challengeString.Substring(valueStart, end - valueStart);

			dest = UnescapeQuotedString(dest);
			return end;
		}

		/// <summary>
		/// Drops each backslash and keeps the character after it; the next search starts past that
		/// kept character, so a\\b becomes a\b and an escaped backslash is not removed twice.
		/// </summary>
		private string UnescapeQuotedString(string inputString) {

			int last = inputString.IndexOf('\\');

			if (last >= 0) {
				int b = last;
				int i = 0;
				StringBuilder sb = new StringBuilder();

				while (b >= 0) {
					sb = sb.Append(inputString.Substring(i, b - i));
					i = b + 1;
					if (i + 1 < inputString.Length) {
						b = inputString.IndexOf('\\', i + 1);
					} else {
						b = -1;
					}
				}
				sb.Append(inputString.Substring(i));
				inputString = sb.ToString();
			}

			return inputString;
		}

		/// <summary>
		/// Keeps only the low 8 bits of each char, so chars above 255 lose their high byte; this is
		/// the inverse of ConvertToString for chars 0 to 255.
		/// </summary>
		private static byte[] StringToBytes(string inputString) {

			byte[] dt = new byte[inputString.Length];

			for (int i = 0; i < inputString.Length; i++)
				dt[i] = (byte)inputString[i];

			return dt;
		}

		private static string ConvertToString(byte[] inputBuffer) {

			char[] dt = new char[inputBuffer.Length];

			for (int i = 0; i < inputBuffer.Length; i++)
				dt[i] = (char)inputBuffer[i];

			return new string(dt);
		}
	}
