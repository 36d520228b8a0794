/*
 * Parses an HTTP response head from a SocketReader and exposes its status, headers and body
 * stream. ReadResponse reads the status line and returns null at end of stream. The private
 * constructor then reads header lines, derives authentication schemes, content length and
 * keep-alive, and picks how the body is framed. It builds an HttpResponseStream wrapped in a
 * CancellableStream tied to the client's cancellation source. ResponseRead and CreateException are
 * hooks the caller may set.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Rebex.Net
{
	internal class HttpClientResponse
	{
		/// <summary>
		/// Group 1 of a match is parsed as the protocol version and group 2 as the status code with
		/// its text. A status line the pattern rejects is logged and thrown as a protocol
		/// violation.
		/// </summary>
		private static readonly Regex RxProtocolHeader = new Regex(StringLookup.GetString(32473), RegexOptions.Compiled);
		private readonly string _result;
		private readonly HttpHeaders _headers;
		private readonly long? _contentLength;
		private readonly HttpResponseStream _response;
		private readonly CancellableStream _userResponseStream;
		private bool _isKeepAlive;
		public string Result => _result;

		public HttpStatusGroup Group
		{
			get
			{
				// Converts the first result character to a digit by subtracting '0' (48). For
				// example, a result starting with '4' gives 4, while any value outside 1 to 5 maps
				// to Unknown. The constructor guarantees the result has at least three characters.
				int group = _result[0] - 48;
				if (group >= 1 && group <= 5)
				{
					return (HttpStatusGroup)group;
				}
				return HttpStatusGroup.Unknown;
			}
		}

		public HttpStatusCode StatusCode
		{
			get
			{
				if (_result.Length < 3)
				{
					return (HttpStatusCode)0;
				}
				// Returns 0 instead of throwing when the first three characters are not an
				// integer.
				if (!CoreUtilities.TryParseInt(_result.Substring(0, 3), out int code))
				{
					return (HttpStatusCode)0;
				}
				return (HttpStatusCode)code;
			}
		}

		public string StatusDescription
		{
			get
			{
				// The text begins after the three-character code and one separator character; for
				// example "404 Not Found" gives "Not Found". A result of exactly four characters
				// yields "".
				if (_result.Length >= 5)
				{
					return _result.Substring(4);
				}
				return "";
			}
		}

		public HttpAuthentication AuthenticationMethods { get; private set; }

		public HttpHeaders Headers => _headers;

		/// <summary>
		/// Reports -1 whenever the length is unknown, including when decompression was accepted.
		/// </summary>
		public long ContentLength => _contentLength.GetValueOrDefault(-1L);

		public string ContentType => _headers[StringLookup.GetString(29905)] ?? StringLookup.GetString(31767);

		internal bool IsKeepAlive
		{
			get
			{
				return _isKeepAlive;
			}
			private set
			{
				_isKeepAlive = value;
			}
		}

		public Version ProtocolVersion { get; private set; }

		public Action<SocketReader> ResponseRead { get; set; }

		public Func<HttpException, Exception> CreateException { get; set; }

		internal static HttpClientResponse ReadResponse(SocketReader reader, HttpClientBase client)
		{
			string statusLine = reader.ReadLine();
			if (statusLine == null)
			{
				return null;
			}
			return new HttpClientResponse(reader, client, statusLine);
		}

		private HttpClientResponse(SocketReader reader, HttpClientBase client, string statusLine)
		{
			Match match = RxProtocolHeader.Match(statusLine);
			if (!match.Success)
			{
				client.LogMessage(LogLevel.Error, StringLookup.GetString(29868), StringLookup.GetString(31757), statusLine);
				throw new HttpException(StringLookup.GetString(31789), HttpExceptionStatus.ServerProtocolViolation);
			}
			ProtocolVersion = new Version(match.Groups[1].Value);
			_result = match.Groups[2].Value;
			client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(31963), _result);
			if (_result.Length < 3)
			{
				throw new HttpException(StringLookup.GetString(31939), HttpExceptionStatus.ServerProtocolViolation);
			}
			int headerCount = 0;
			_headers = new HttpHeaders();
			while (true)
			{
				string line = reader.ReadLine();
				// An empty line ends the header block. A null line (end of stream) ends it the
				// same way, so a truncated head is accepted as read.
				if (string.IsNullOrEmpty(line))
				{
					break;
				}
				// Lines with no colon, or with a colon at position 0, add no header but are still
				// counted in headerCount.
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					string name = line.Substring(0, colon).Trim();
					string value = line.Substring(colon + 1).Trim();
					if (name.Length > 0)
					{
						_headers.AddHeader(name, value);
					}
				}
				headerCount++;
			}
			client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(31973), headerCount);
			// For either of these result prefixes the constructor returns here. Authentication,
			// length and keep-alive stay at defaults, and _response and _userResponseStream stay
			// null, which CloseResponse and DiscardBody tolerate.
			if (_result.StartsWith(StringLookup.GetString(31887)) || _result.StartsWith(StringLookup.GetString(31882)))
			{
				return;
			}
			if (_result.StartsWith(StringLookup.GetString(31877)))
			{
				HttpAuthentication httpAuthentication = HttpAuthentication.None;
				// Each challenge adds a scheme by case-insensitive prefix. For example, one Basic
				// and one NTLM-style challenge give Basic | Ntlm. The last two schemes are
				// recognised only off a browser host.
				foreach (string challenge in _headers.GetValues(StringLookup.GetString(28768)))
				{
					if (challenge.StartsWith(StringLookup.GetString(30602), StringComparison.OrdinalIgnoreCase))
					{
						httpAuthentication |= HttpAuthentication.Basic;
					}
					else if (challenge.StartsWith(StringLookup.GetString(28707), StringComparison.OrdinalIgnoreCase))
					{
						httpAuthentication |= HttpAuthentication.Digest;
					}
					else if (challenge.StartsWith(StringLookup.GetString(29696), StringComparison.OrdinalIgnoreCase))
					{
						httpAuthentication |= HttpAuthentication.Ntlm;
					}
					else if (!CoreUtilities.IsBrowserHost)
					{
						if (challenge.StartsWith(StringLookup.GetString(29755), StringComparison.OrdinalIgnoreCase))
						{
							httpAuthentication |= HttpAuthentication.Negotiate;
						}
						else if (challenge.StartsWith(StringLookup.GetString(29745), StringComparison.OrdinalIgnoreCase))
						{
							httpAuthentication |= HttpAuthentication.Kerberos;
						}
					}
				}
				AuthenticationMethods = httpAuthentication;
			}
			string lengthText = _headers[StringLookup.GetString(29330)];
			long? contentLength = null;
			if (lengthText != null)
			{
				// NumberStyles.None accepts digits only. A sign, surrounding spaces or non-numeric
				// text throws FormatException, and a value above long.MaxValue throws
				// OverflowException.
				contentLength = long.Parse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture);
				client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(31872), lengthText);
			}
			else
			{
				client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32092));
			}
			// Keep-alive defaults to true for version 1.1 and above. A Connection header overrides
			// the default, and only a case-insensitive exact match of the looked-up token keeps
			// the connection. For example, HTTP/1.1 with any other Connection value is not
			// keep-alive.
			bool keepAlive = ProtocolVersion >= HttpHeaders.Http11;
			string connection = _headers[StringLookup.GetString(29892)];
			if (connection == null)
			{
				client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32117), keepAlive ? StringLookup.GetString(29945) : StringLookup.GetString(32005));
			}
			else
			{
				keepAlive = string.Equals(connection, StringLookup.GetString(29945), StringComparison.OrdinalIgnoreCase);
				client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32063), connection);
			}
			string contentEncoding = _headers[StringLookup.GetString(32037)];
			if (contentEncoding == null)
			{
				client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32212));
			}
			else
			{
				client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32235), contentEncoding);
			}
			// For the looked-up method, or a result starting with any of three prefixes, the body
			// is treated as empty: not chunked, no encoding, length 0.
			if (client.Method == StringLookup.GetString(32139) || _result.StartsWith(StringLookup.GetString(32134)) || _result.StartsWith(StringLookup.GetString(32132)) || _result.StartsWith(StringLookup.GetString(32128)))
			{
				_response = new HttpResponseStream(reader, false, "", 0L, keepAlive, client, this);
			}
			else
			{
				bool chunked = false;
				long? bodyLength = contentLength;
				string transferEncoding = _headers[StringLookup.GetString(29420)];
				if (transferEncoding != null)
				{
					client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32188), transferEncoding);
					// Chunked framing is chosen only when the whole header value equals the token,
					// so a list of several codings does not set it.
					if (string.Equals(transferEncoding, StringLookup.GetString(29338), StringComparison.OrdinalIgnoreCase))
					{
						chunked = true;
					}
					// Any non-empty transfer encoding discards Content-Length. For example, a
					// response carrying both headers is framed by the encoding with no length.
					if (transferEncoding.Length > 0 && bodyLength.HasValue)
					{
						bodyLength = null;
						client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32347));
					}
				}
				else
				{
					client.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(32282));
				}
				// Without a length or chunking, the body ends only when the connection closes,
				// which cannot hold for a keep-alive connection, so that combination is rejected.
				if (!bodyLength.HasValue && !chunked && keepAlive)
				{
					throw new HttpException(StringLookup.GetString(32304), HttpExceptionStatus.ServerProtocolViolation);
				}
				_response = new HttpResponseStream(reader, chunked, contentEncoding, bodyLength, keepAlive, client, this);
			}
			// When the response stream accepts a decompression method, the header length counts
			// encoded bytes. The reported length is therefore cleared, and ContentLength returns
			// -1.
			long? reportedLength = ((_response.AcceptedDecompression != DecompressionMethods.None) ? new long?() : contentLength);
			_contentLength = reportedLength;
			IsKeepAlive = keepAlive;
			HttpResponseStream response = _response;
			CancellationTokenSource cancellation = client.Cancellation;
			_userResponseStream = new CancellableStream(response, cancellation, WrapCanceledException);
		}

		internal void CloseResponse()
		{
			if (_response != null)
			{
				_response.DrainResponse();
			}
		}

		public Stream GetResponseStream()
		{
			// An unreadable response yields Stream.Null. The stream is chosen before the
			// cancellation check, so a cancelled stream throws instead of being returned.
			Stream result = (_response.CanRead ? ((Stream)_userResponseStream) : Stream.Null);
			if (_userResponseStream.IsCancelled)
			{
				throw new HttpException(StringLookup.GetString(29828), HttpExceptionStatus.RequestCanceled, this);
			}
			return result;
		}

		public void DiscardBody()
		{
			if (_response != null)
			{
				_response.DrainResponse();
			}
		}

		internal void RaiseResponseRead(SocketReader reader)
		{
			this.ResponseRead?.Invoke(reader);
		}

		internal Exception ApplyExceptionFilter(HttpException exception)
		{
			// The CreateException hook may substitute another exception. If the hook is unset or
			// returns null, the original is used.
			return this.CreateException?.Invoke(exception) ?? exception;
		}

		private Exception WrapCanceledException(Exception exception)
		{
			// CancellableStream calls this so that a cancellation surfaces as a RequestCanceled
			// HttpException carrying this response and the original exception, passed through the
			// same filter.
			return ApplyExceptionFilter(new HttpException(StringLookup.GetString(29828), HttpExceptionStatus.RequestCanceled, this, exception));
		}
	}
}
