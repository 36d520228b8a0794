/*
 * Opens connections through a SOCKS5 proxy using either no authentication or username/password.
 * Connect and Bind split the destination, reject non-IPv4 addresses, connect to the proxy and run
 * method negotiation, plus the username/password subnegotiation when the proxy picks it. They then
 * send the request and parse the reply. Connect returns the destination it was given, while Bind
 * returns the endpoint from the reply, and GetLocalEndPoint reads one more reply from the same
 * socket. Replies must carry an IPv4 address, and ReceiveExact supplies the fill-or-throw reads
 * every stage relies on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

internal class Socks5Handler : ProxyConnectorBase
{
	private const int ConnectCommand = 1;
	private const int BindCommand = 2;

	public override EndPoint Connect(EndPoint destination)
	{
		//       +----+-----+-------+------+----------+----------+
		//       |VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
		//       +----+-----+-------+------+----------+----------+
		//       | 1  |  1  | X'00' |  1   | Variable |    2     |
		//       +----+-----+-------+------+----------+----------+
		PrepareSocks5RequestAndExchange(destination, ConnectCommand);

		// The bound address in the CONNECT reply is ignored; the caller's own endpoint, including
		// a DnsEndPoint, is returned.
		return destination;
	}

	public override EndPoint Bind(ProxiedSocket controlSocket)
	{
		// 5.  Requests
		//
		//           +----+-----+-------+------+----------+----------+
		//           |VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
		//           +----+-----+-------+------+----------+----------+
		//           | 1  |  1  | X'00' |  1   | Variable |    2     |
		//           +----+-----+-------+------+----------+----------+
		EndPoint controlRemoteEndPoint = controlSocket.RemoteEndPoint;

		// The request names the control socket's remote host, and the result is the endpoint from
		// the proxy's first reply.
		return PrepareSocks5RequestAndExchange(controlRemoteEndPoint, BindCommand);
	}

	public override EndPoint GetLocalEndPoint()
	{
		WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(20379), new object[0]);
		// This reads a further reply on the socket used by the earlier BIND, without sending
		// anything.
		return ReadSocks5Response();
	}

	/// <summary>
	/// Loops until count bytes arrive or a read returns 0. The log covers the buffer from index 0
	/// to the final offset, which includes bytes already present when the call began past index 0.
	/// It throws ConnectionClosed if the data stops short.
	/// </summary>
	private void ReceiveExact(byte[] buf, int offset, int count)
	{
		while (count > 0)
		{
			int read = Socket.Receive(buf, offset, count, SocketFlags.None);
			if (read == 0)
				break;

			count -= read;
			offset += read;
		}

		if (offset > 0)
			WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(31215), buf, 0, offset);

		if (count > 0)
			throw new ProxySocketException(StringLookup.GetString(17363), ProxySocketExceptionStatus.ConnectionClosed);
	}

	private void PrepareAndExchangeSocks5MethodResponse()
	{
		//   The client connects to the server, and sends a version
		//   identifier/method selection message:
		//
		//           +----+----------+----------+
		//           |VER | NMETHODS | METHODS  |
		//           +----+----------+----------+
		//           | 1  |    1     | 1 to 255 |
		//           +----+----------+----------+
		SendAll(new byte[] { 0x05, 0x02, 0x00, 0x02 }); // 0x00 = no authentication, 0x02 = user/password authentication

		var methodResp = new byte[2];
		ReceiveExact(methodResp, 0, 2);

		// A version byte of 0 gets its own protocol error, while any other version besides 5
		// counts as a server protocol violation.
		switch (methodResp[0]) // SOCKS version
		{
			case 0x00:
				throw new ProxySocketException(StringLookup.GetString(18591), ProxySocketExceptionStatus.ProtocolError);

			case 0x05:
				break;

			default:
				throw new ProxySocketException(StringLookup.GetString(18613), ProxySocketExceptionStatus.ServerProtocolViolation);
		}

		// Only the two offered methods are accepted. GSSAPI was not offered, so choosing it is a
		// violation, and 0xFF means the proxy accepted neither.
		switch (methodResp[1]) // SOCKS5 authentication method requested
		{
			case 0x00: // * X'00' NO AUTHENTICATION REQUIRED
				break;
			case 0x01: // * X'01' GSSAPI
				throw new ProxySocketException(StringLookup.GetString(18613), ProxySocketExceptionStatus.ServerProtocolViolation);
			case 0xFF:
				throw new ProxySocketException(StringLookup.GetString(18757), ProxySocketExceptionStatus.ProtocolError);
			case 0x02:
				{
					//     The subnegotiation is as follows:
					//
					//     +----+------+----------+------+----------+
					//     |VER | ULEN |  UNAME   | PLEN |  PASSWD  |
					//     +----+------+----------+------+----------+
					//     | 1  |  1   | 1 to 255 |  1   | 1 to 255 |
					//     +----+------+----------+------+----------+
					var req = new byte[3 + UserName.Length + Password.Length];
					Encoding.GetBytes(UserName, 0, UserName.Length, req, 2);
					Encoding.GetBytes(Password, 0, Password.Length, req, 3 + UserName.Length);
					req[0] = 0x01; // * VER protocol version
					req[1] = (byte)UserName.Length; // * ULEN username length
					req[2 + UserName.Length] = (byte)Password.Length; // * PLEN password length
					SendAll(req);

					var authResp = new byte[2];
					ReceiveExact(authResp, 0, 2);

					// * STATUS authentication result: 0x00 X'00'=success; any other value=failure, connection must be closed
					if (authResp[0] != 0x01)
						throw new ProxySocketException(StringLookup.GetString(18613), ProxySocketExceptionStatus.ServerProtocolViolation);

					// Byte 0, checked above, is the subnegotiation version and must echo 0x01;
					// this byte is the status.
					if (authResp[1] != 0x00)
						throw new ProxySocketException(StringLookup.GetString(18780), ProxySocketExceptionStatus.ProtocolError);
				}
				break;

			default:
				throw new ProxySocketException(StringLookup.GetString(18613), ProxySocketExceptionStatus.ServerProtocolViolation);
		}
	}

	private EndPoint PrepareSocks5RequestAndExchange(EndPoint destinationEndPoint, byte cmd)
	{
		IPAddress recipientIPAddress;
		string recipientHost;
		int recipientPort;

		// This path has no local-resolution branch. A null address from ResolveEndPointParts leads
		// to the domain-name form of the request.
		ResolveEndPointParts(destinationEndPoint, out recipientIPAddress, out recipientHost, out recipientPort);

		if (recipientIPAddress != null && recipientIPAddress.AddressFamily != AddressFamily.InterNetwork)
			throw new NotSupportedException(StringLookup.GetString(20405));

		// The destination checks run before the proxy connection is opened.
		var proxyEndpoint = ResolveHost(Host, Port, ProxySocketExceptionStatus.ProxyNameResolutionFailure);
		ConnectSocket(proxyEndpoint);

		// The request is sent only after method negotiation and any authentication have succeeded,
		// since it must follow them on the same connection.
		PrepareAndExchangeSocks5MethodResponse();
		WriteSocks5Request(cmd, recipientIPAddress, recipientHost, recipientPort);

		return ReadSocks5Response();
	}

	private void WriteSocks5Request(byte cmd, IPAddress addr, string host, int port)
	{
		switch (cmd)
		{
			case ConnectCommand:
				WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(18503), new object[] { host, port });
				break;
			case BindCommand:
				WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(18528), new object[] { host, port });
				break;
		}

		//    The SOCKS request information is sent by the client as soon as it has
		//    established a connection to the SOCKS server, and completed the
		//    authentication negotiations.
		//
		//         +----+-----+-------+------+----------+----------+
		//         |VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
		//         +----+-----+-------+------+----------+----------+
		//         | 1  |  1  | X'00' |  1   | Variable |    2     |
		//         +----+-----+-------+------+----------+----------+
		byte[] req;
		// An IPv4 request (ATYP 0x01) is 10 bytes: a 4-byte header, 4 address bytes and 2 port
		// bytes. A domain request (ATYP 0x03) is 7 plus the name length, so "example.com" gives 18
		// bytes.
		if (addr != null)
		{
			long naddr = GetAddressValue(addr);

			req = new byte[10];
			req[3] = 0x01;
			// Address bytes are taken from the value low byte first, the same order
			// GetEndPointFromRawIP uses to rebuild an address.
			req[4] = (byte)(naddr & 0xFF);
			req[5] = (byte)((naddr >> 0x08) & 0xFF);
			req[6] = (byte)((naddr >> 0x10) & 0xFF);
			req[7] = (byte)((naddr >> 0x18) & 0xFF);
		}
		else
		{
			req = new byte[7 + host.Length];
			req[3] = 0x03;
			req[4] = (byte)host.Length;
			Encoding.GetBytes(host, 0, host.Length, req, 5);
		}

		req[0] = 0x05; // * VER protocol version: X'05'
		req[1] = cmd; // * CMD: the CONNECT/BIND/UDP ASSOCIATE request
		req[2] = 0x00; // * RSV RESERVED
		// The port always goes in the last two bytes, big-endian, whatever the address form, so
		// 8080 becomes 0x1F 0x90.
		req[req.Length - 2] = (byte)(port >> 8);
		req[req.Length - 1] = (byte)(port & 0xFF);

		SendAll(req);
	}

	private EndPoint ReadSocks5Response()
	{
		var buffer = new byte[4];

		// A single Receive may return fewer than 4 bytes, so ReceiveExact fills the rest from
		// where it stopped. If it returns 0, the whole header is read again from offset 0.
		int got = Socket.Receive(buffer, 0, 4, SocketFlags.None);	/* Read first 4 bytes to determine ATYP */

		if (got < 4)
			ReceiveExact(buffer, got, 4 - got); /* read the remaining */

		if (buffer[0] != 0x05)
			throw new ProxySocketException(StringLookup.GetString(18613), ProxySocketExceptionStatus.ServerProtocolViolation); /* Check protocol version */

		// Reply codes 0x01 to 0x08 each have their own message and unknown codes get a generic
		// one. Every failure carries the code.
		int reply = buffer[1];

		switch (reply)
		{
			case 0x01: /* General SOCKS server failure */
				throw new ProxySocketException(StringLookup.GetString(18714), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x02: /* Connection not allowed by ruleset */
				throw new ProxySocketException(StringLookup.GetString(18690), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x03: /* Network unreachable */
				throw new ProxySocketException(StringLookup.GetString(18911), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x04: /* Host unreachable */
				throw new ProxySocketException(StringLookup.GetString(18890), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x05: /* Connection refused */
				throw new ProxySocketException(StringLookup.GetString(18936), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x06: /* TTL expired */
				throw new ProxySocketException(StringLookup.GetString(18916), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x07: /* Command not supported */
				throw new ProxySocketException(StringLookup.GetString(18839), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x08: /* Address type not supported */
				throw new ProxySocketException(StringLookup.GetString(18816), ProxySocketExceptionStatus.ProtocolError, reply);
			default:
				throw new ProxySocketException(StringLookup.GetString(18852), ProxySocketExceptionStatus.ProtocolError, reply);
			case 0x00:
				// On success byte 3 is ATYP. Only 0x01 (IPv4) is parsed, and domain (0x03) and
				// IPv6 (0x04) replies are rejected.
				switch (buffer[3])
				{
					case 0x03:
						throw new ProxySocketException(StringLookup.GetString(19029), ProxySocketExceptionStatus.ProtocolError);

					case 0x04:
						throw new ProxySocketException(StringLookup.GetString(18969), ProxySocketExceptionStatus.ProtocolError);

					default:
						throw new ProxySocketException(StringLookup.GetString(19167), ProxySocketExceptionStatus.ProtocolError);

					case 0x01:
						var psEndpoint = new byte[6];

						// Read remaining bytes (IP + Port)
						ReceiveExact(psEndpoint, 0, 6);

						WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(18628), new object[0]);

						return GetEndPointFromRawIP(psEndpoint);
				}
		}
	}

	private EndPoint GetEndPointFromRawIP(byte[] bytes)
	{
		int port = (bytes[4] << 8) + bytes[5];
		long ipAddr = (uint)((bytes[3] << 24) + (bytes[2] << 16) + (bytes[1] << 8) + bytes[0]);
		return new IPEndPoint(ipAddr, port);
	}
}
