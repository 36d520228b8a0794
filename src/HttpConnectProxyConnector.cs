/*
 * Opens a tunnel through a proxy by sending a text request for the destination host and port, then
 * reading the proxy's reply headers one byte at a time until a blank line. Connect runs a small
 * state machine: DoProxyConnect opens a socket and sends the request, and DoProxyAuthenticate
 * parses the reply and either finishes, sends a follow-up on the same socket, or asks for a fresh
 * connection. The fields request, authStage, proxyEndPoint and sspiContext carry state between
 * these steps and across reconnects. NTLM sends a token with the first request, digest waits for a
 * challenge, and any other method sends credentials up front.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

/// <summary>
/// Traverses an HTTP proxy server, optionally authenticating with basic, digest or NTLM authentication.
/// </summary>
internal class HttpConnectProxyConnector : ProxyConnectorBase
{
	/// <summary>
	/// Kept for the digest response, which signs the method together with destHostPort.
	/// </summary>
	private string requestMethod;
	private string destHostPort;
	/// <summary>
	/// Request headers without the final blank line, so the digest step can append a header and
	/// resend it on a new connection.
	/// </summary>
	private string request;
	/// <summary>
	/// Survives reconnects; a fresh instance starts at Start (zero).
	/// </summary>
	private AuthStage authStage;
	private IPEndPoint proxyEndPoint;
	/// <summary>
	/// Created on each NTLM connect and used again to answer the proxy's challenge.
	/// </summary>
	private SspiContext sspiContext;


	/// <summary>
	/// Loops until a step returns Completed, then hands back the original destination unchanged;
	/// failures surface as exceptions from the steps.
	/// </summary>
	public override EndPoint Connect(EndPoint destination) {
		string host;
		int port;
		SplitEndPoint(destination, out host, out port);

		// prepare request

		this.requestMethod = StringLookup.GetString(17228);
		this.destHostPort = host + StringLookup.GetString(29297) + port;
		this.request = requestMethod + StringLookup.GetString(28892) + destHostPort + StringLookup.GetString(17220) + destHostPort + StringLookup.GetString(17266);
		if (!string.IsNullOrEmpty(UserAgent))
			request = request + StringLookup.GetString(17175) + UserAgent + StringLookup.GetString(28511);
		// Resolved once, so a reconnect requested during digest reuses the same address.
		this.proxyEndPoint = ResolveHost(this.Host, this.Port, ProxySocketExceptionStatus.ProxyNameResolutionFailure);

		HandshakeStep lastStep = HandshakeStep.Connecting;

		while (true) {
			switch (lastStep) {
				case HandshakeStep.Connecting:
					lastStep = DoProxyConnect();
					break;

				case HandshakeStep.Authenticating:
					lastStep = DoProxyAuthenticate();
					break;

				default:
					return destination;
			}
		}
	}

	/// <summary>
	/// Each call opens a new socket, so a reconnect replaces the previous socket through
	/// ConnectSocket.
	/// </summary>
	private HandshakeStep DoProxyConnect() {
		// connect to proxy
		ConnectSocket(this.proxyEndPoint);

		// prepare first request
		string requestText = this.request;

		switch (this.Authentication) {
			case ProxyAuthentication.Ntlm:
				// NTLM authentication sends the first token with the first request
				this.sspiContext = new SspiContext(StringLookup.GetString(29696), Trace2.Native, this.Host, TraceFlags.None, this.UserName, this.Password, this.Domain);
				bool complete;
				byte[] outgoing = this.sspiContext.GetNextToken(null, out complete);
				string token = Convert.ToBase64String(outgoing, 0, outgoing.Length);
				requestText = requestText + StringLookup.GetString(17162) + token + StringLookup.GetString(28511);
				// NTLM reuses the BasicSent stage, whose branch in DoProxyAuthenticate parses the
				// challenge and sends the second token.
				this.authStage = AuthStage.BasicSent;
				break;

			// Only a first pass moves Start to DigestSent; after a reconnect the stage is already
			// Done, so the resent request with the digest header must succeed or fail outright.
			case ProxyAuthentication.Digest:
				// digest authentication does not go this way, it negotiates first
				if (this.authStage == AuthStage.Start)
					this.authStage = AuthStage.DigestSent;
				break;

			default:
				// Credentials go out only when both user name and password are non-empty; either
				// way the stage becomes Done, so any non-2xx reply throws.
				if (this.UserName.Length > 0 && this.Password.Length > 0) {
					// basic authentication sends login info the first time
					byte[] credentials = this.Encoding.GetBytes(UserName + StringLookup.GetString(29297) + Password);

					string encodedCredentials = Convert.ToBase64String(credentials, 0, credentials.Length);
					requestText = requestText + StringLookup.GetString(17199) + encodedCredentials + StringLookup.GetString(28511);
				}
				this.authStage = AuthStage.Done;
				break;
		}
		// The blank line ends the header block and is added here rather than stored in request.
		requestText += StringLookup.GetString(28511);

		// send the request
		byte[] bytesToSend = this.Encoding.GetBytes(requestText);
		this.SendAll(bytesToSend);

		return HandshakeStep.Authenticating;
	}

	// reads the first 12 bytes of the response and returns them in a memory stream
	private MemoryStream ReadFixedLength() {
		// The loop repeats because Receive may return fewer than 12 bytes; a zero return means the
		// peer closed the connection.
		int pos = 0;
		int toRead = 12;
		do {
			int ret = Socket.Receive(buffer, pos, toRead, SocketFlags.None);
			if (ret == 0) {
				throw new ProxySocketException(StringLookup.GetString(17363), ProxySocketExceptionStatus.ConnectionClosed);
			}
			WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(31215), buffer, pos, ret);
			pos += ret;
			toRead -= ret;
		}
		while (toRead != 0);

		string prefix = this.Encoding.GetString(buffer, 0, 12);
		// Only the first five characters are compared against the expected prefix.
		if (prefix.Substring(0, 5) != StringLookup.GetString(17403))
			throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ServerProtocolViolation);

		// The 12 bytes are returned in a stream so DoProxyAuthenticate can keep appending the rest
		// of the header after them.
		MemoryStream toReturn = new MemoryStream();
		toReturn.Write(buffer, 0, 12);
		return toReturn;
	}

	private HandshakeStep DoProxyAuthenticate() {
		MemoryStream response = this.ReadFixedLength();

		while (true) {
			// Reading one byte at a time stops exactly at the end of the headers, so no tunnelled
			// data is consumed.
			int ret = Socket.Receive(buffer, 0, 1, SocketFlags.None);
			response.Write(buffer, 0, ret);

			// GetBuffer can return an array longer than the data, so length comes from
			// response.Length. Logging starts at offset 12 because ReadFixedLength already logged
			// those bytes.
			byte[] data = response.GetBuffer();
			int length = (int)response.Length;
			if (ret == 0) {
				WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(17310), data, 12, length - 12);

				WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(30501), new object[0]);

				throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ConnectionClosed);
			}

			// The header ends at the first CR LF CR LF. At least 13 bytes are present here, so the
			// indices stay in range.
			if (data[length - 4] == (byte)'\r' && data[length - 3] == (byte)'\n' && data[length - 2] == (byte)'\r' && data[length - 1] == (byte)'\n') {
				WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(31215), data, 12, length - 12);

				string head = this.Encoding.GetString(data, 0, length);

				int bodyStart = head.IndexOf(StringLookup.GetString(28511), StringComparison.OrdinalIgnoreCase);
				// The first terminator must come after index 12, leaving room for the three-digit
				// code at 9–11 that later code reads.
				if (bodyStart < 13) {
					// invalid response - CR LF missing
					throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ServerProtocolViolation);
				}

				// On a 4xx or 5xx reply the body is read and discarded, so a follow-up request on
				// the same socket starts at a clean boundary.
				if (head[9] == '4' || head[9] == '5') {
					string contentLengthStr = FindHeaderValue(head, StringLookup.GetString(29330), false);
					if (contentLengthStr != null) {
						int contentLength = -1;
						StringUtilities.TryParseInt(contentLengthStr, out contentLength);
						// Lengths from 0 to 65536 are accepted; a value of 300, for example, reads
						// and logs 300 bytes before continuing.
						if (contentLength < 0 || contentLength > 65536)
							throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);

						byte[] body = new byte[contentLength];

						while (contentLength > 0) {
							ret = Socket.Receive(body, 0, contentLength, SocketFlags.None);
							if (ret == 0)
								throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ConnectionClosed);
							WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(17310), body, 0, ret);
							contentLength = contentLength - ret;
						}
					}
				}

				string headerValue = FindHeaderValue(head, StringLookup.GetString(29892), false);
				// Compared case-insensitively; when it matches in the digest branch, the next
				// request goes over a new connection.
				bool reconnect = string.Equals(headerValue, StringLookup.GetString(32005), StringComparison.OrdinalIgnoreCase);

				switch (this.authStage) {
					case AuthStage.BasicSent:

						if (head[9] == '2') {
							response.Close();
							WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(19564), new object[0]);
							return HandshakeStep.Completed;
						}
						else {
							string statusCode = head.Substring(9, 3);
							// Any non-2xx code other than the expected challenge code becomes a
							// protocol error carrying the proxy's code and reason.
							if (statusCode != StringLookup.GetString(17294))
								throw ProxyErrorGetMessage(head, bodyStart);

							string connEst = StringLookup.GetString(17290);
							int connEstStart = head.IndexOf(connEst, StringComparison.OrdinalIgnoreCase);
							if (connEstStart < 0)
								throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);

							int protStart = head.IndexOf(StringLookup.GetString(29696), connEstStart, StringComparison.OrdinalIgnoreCase);
							// The scheme name must appear within 10 characters after the end of
							// the header name found at 187.
							if (protStart < 0 || protStart > connEstStart + connEst.Length + 10)
								throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);

							int protEnd = head.IndexOf(StringLookup.GetString(28511), protStart + 5, StringComparison.OrdinalIgnoreCase);
							if (protEnd < 0)
								throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);

							// The base64 challenge starts four characters after protStart and runs
							// to the end of that header line.
							string challenge = head.Substring(protStart + 4, protEnd - (protStart + 4));
							byte[] incAll = Convert.FromBase64String(challenge);
							bool completeResult;
							byte[] outBytes = this.sspiContext.GetNextToken(incAll, out completeResult);
							string token = Convert.ToBase64String(outBytes, 0, outBytes.Length);

							string nextRequest = this.request;
							nextRequest = nextRequest + StringLookup.GetString(17162) + token + StringLookup.GetString(28511);
							nextRequest += StringLookup.GetString(28511);
							// After the second token, the next reply goes to the default branch,
							// which either completes or throws.
							this.authStage = AuthStage.Done;
							byte[] bytesToSend = this.Encoding.GetBytes(nextRequest);
							this.SendAll(bytesToSend);
							return HandshakeStep.Authenticating;
						}

					case AuthStage.DigestSent:

						if (head[9] == '2') {
							response.Close();
							WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(19564), new object[0]);
							return HandshakeStep.Completed;
						}
						else {
							// The header is required here, so FindHeaderValue throws instead of
							// returning null.
							string authResponse = FindHeaderValue(head, StringLookup.GetString(17333), true);
							if (!authResponse.StartsWith(StringLookup.GetString(28715), StringComparison.OrdinalIgnoreCase))
								throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);
							// Drops the first seven characters, which the check at 223 has already
							// matched.
							authResponse = authResponse.Substring(7);

							DigestMd5Authenticator digestClient = new DigestMd5Authenticator(authResponse, StringLookup.GetString(16639), false);
							string challenge = digestClient.BuildResponse(this.UserName, this.Password, this.requestMethod, this.destHostPort, StringLookup.GetString(29168), true);
							// The digest header is added to the stored request so that a new
							// connection sends it too; the blank line is added whenever the
							// request is sent.
							this.request = this.request + StringLookup.GetString(17314) + challenge + StringLookup.GetString(28511);
							this.authStage = AuthStage.Done;

							// Returning Connecting makes Connect call DoProxyConnect, which sends
							// the updated request on a fresh socket.
							if (reconnect) {
								WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(19525), proxyEndPoint.Address, proxyEndPoint.Port);
								return HandshakeStep.Connecting;
							}

							// Without a reconnect, the same socket receives the updated request
							// plus the closing blank line.
							byte[] bytesToSend = this.Encoding.GetBytes(this.request + StringLookup.GetString(28511));
							this.SendAll(bytesToSend);
							return HandshakeStep.Authenticating;
						}

					default:
						if (head[9] == '2') {
							response.Close();
							WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(19564), new object[0]);
							return HandshakeStep.Completed;
						}
						else {
							// failed to connect with explicit authentication method
							throw ProxyErrorGetMessage(head, bodyStart);
						}
				}
			}
		}
	}

	/// <summary>
	/// Finds the first case-insensitive match anywhere in head and returns the raw text up to the
	/// next terminator, without trimming. A missing header returns null, or throws when required is
	/// true.
	/// </summary>
	private static string FindHeaderValue(string head, string headerName, bool required) {
		string headerPattern = headerName + StringLookup.GetString(19463);

		int startAt = head.IndexOf(headerPattern, StringComparison.OrdinalIgnoreCase);
		if (startAt < 0) {
			// no such header found
			if (required)
				throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);
			else
				return null;
		}

		startAt += headerPattern.Length; // just after the pattern

		int endAt = head.IndexOf(StringLookup.GetString(28511), startAt, StringComparison.OrdinalIgnoreCase);
		// Also covers a missing terminator, where IndexOf returns -1.
		if (endAt < startAt)
			// no terminating CR LF found
			throw new ProxySocketException(StringLookup.GetString(17397), ProxySocketExceptionStatus.ProtocolError);

		// quit if the header is found
		return head.Substring(startAt, endAt - startAt);
	}

	/// <summary>
	/// For a status line such as "HTTP/1.1 404 Not Found", the code is taken from characters 9–11
	/// (404) and the reason from index 13 up to bodyStart ("Not Found"). A code that cannot be
	/// parsed becomes 0.
	/// </summary>
	private static Exception ProxyErrorGetMessage(string head, int bodyStart) {
		// proxy error occured

		// parse returned error code
		string codeString = head.Substring(9, 3);
		int code;
		try {
			code = int.Parse(codeString, System.Globalization.CultureInfo.InvariantCulture);
		}
		catch {
			// string not parsable as code -> unknown code
			code = 0;
		}
		return new ProxySocketException(StringUtilities.Format(StringLookup.GetString(19460), new object[] { head.Substring(13, bodyStart - 13).Trim(), codeString }), ProxySocketExceptionStatus.ProtocolError, code);
	}

	/// <summary>
	/// This connector only tunnels outgoing connections, so binding and local endpoints are not
	/// supported.
	/// </summary>
	public override EndPoint Bind(ProxiedSocket socket) {
		throw new NotSupportedException(StringLookup.GetString(19674));
	}

	public override EndPoint GetLocalEndPoint() {
		throw new NotSupportedException(StringLookup.GetString(19674));
	}

	/// <summary>
	/// 16 bytes covers both the 12-byte prefix and the single-byte header reads.
	/// </summary>
	private byte[] buffer = new byte[16];

	/// <summary>
	/// Start is the zero default; Done means a 2xx reply completes and any other reply throws.
	/// </summary>
	private enum AuthStage {
		Start = 0,
		Done = 1,
		BasicSent = 2,
		DigestSent = 3,
	}

	/// <summary>
	/// Completed is the only value Connect treats as finished.
	/// </summary>
	private enum HandshakeStep {
		Connecting = 0,
		Authenticating = 1,
		Completed = 2,
	}

} // class HttpConnectProxyConnector
