/*
 * Opens connections through a SOCKS4 proxy, switching to the SOCKS4A host-name form when the
 * destination has no IP address. Connect and Bind both work out the destination address, reject
 * anything other than IPv4, connect the socket to the proxy, send one request and read the 8-byte
 * reply. Connect returns the destination it was given, and Bind returns the address from the
 * proxy's reply. GetLocalEndPoint reads one more reply on the same socket, the second reply a
 * SOCKS4 BIND produces. The resolveRemotely flag decides whether a DnsEndPoint is resolved here or
 * left to the proxy.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

// Describes mechanism of connecting to a Socks proxy.
internal class Socks4Handler : ProxyConnectorBase
{
	private const int ConnectCommand = 1;
	private const int BindCommand = 2;
	private readonly bool resolveRemotely;

	public Socks4Handler(bool resolveRemotely)
	{
		this.resolveRemotely = resolveRemotely;
	}

	public override EndPoint Connect(EndPoint destination)
	{
		// The CONNECT request
		//
		// +----+----+----+----+----+----+----+----+----+----+....+----+
		// | VN | CD | DSTPORT |      DSTIP        | USERID       |NULL|
		// +----+----+----+----+----+----+----+----+----+----+....+----+
		//   1    1      2              4           variable       1
		//
		PrepareSocks4RequestAndExchange(destination, ConnectCommand);

		// The address in the proxy's reply is discarded for CONNECT; the caller gets back the
		// endpoint it passed, including a DnsEndPoint unchanged.
		return destination;
	}

	public override EndPoint Bind(ProxiedSocket controlSocket)
	{
		// The BIND request
		//
		// +----+----+----+----+----+----+----+----+----+----+....+----+
		// | VN | CD | DSTPORT |      DSTIP        | USERID       |NULL|
		// +----+----+----+----+----+----+----+----+----+----+....+----+
		//   1    1      2              4           variable       1
		EndPoint controlRemoteEndPoint = controlSocket.RemoteEndPoint;

		// BIND names the host the control socket is connected to, and the endpoint returned is the
		// one taken from the proxy's reply.
		return PrepareSocks4RequestAndExchange(controlRemoteEndPoint, BindCommand);
	}

	public override EndPoint GetLocalEndPoint()
	{
		WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(20379), new object[0]);

		// +----+----+----+----+----+----+----+----+
		// | VN | CD | DSTPORT |      DSTIP        |
		// +----+----+----+----+----+----+----+----+
		//   1    1      2              4
		//
		return ReadSocks4Response();
	}

	private EndPoint PrepareSocks4RequestAndExchange(EndPoint destinationEndPoint, byte command)
	{
		IPAddress recipientIPAddress;
		String recipientHost;
		int recipientPort;

		DnsEndPoint recipientDnsEndpoint = destinationEndPoint as DnsEndPoint;

		// With a DnsEndPoint and local resolution, the name is resolved here and sent as an
		// address. Otherwise the parts come from ResolveEndPointParts, and if it yields a null
		// address the request uses the SOCKS4A form.
		if (recipientDnsEndpoint != null && !resolveRemotely)
		{
			var resolved = ResolveEndPoint(recipientDnsEndpoint, ProxySocketExceptionStatus.NameResolutionFailure);

			recipientIPAddress = resolved.Address;
			recipientHost = recipientIPAddress.ToString();
			recipientPort = resolved.Port;
		}
		else
		{
			ResolveEndPointParts(destinationEndPoint, out recipientIPAddress, out recipientHost, out recipientPort);
		}

		// Only IPv4 fits the 4-byte DSTIP field. A host name with a null address passes this
		// check.
		if (recipientIPAddress != null && recipientIPAddress.AddressFamily != AddressFamily.InterNetwork)
			throw new NotSupportedException(StringLookup.GetString(20405));

		// The proxy's own host is resolved only after the destination checks, so a rejected
		// destination fails before any connection is made.
		var proxyIPEndPoint = ResolveHost(Host, Port, ProxySocketExceptionStatus.ProxyNameResolutionFailure);
		ConnectSocket(proxyIPEndPoint);

		WriteSocks4Request(command, recipientIPAddress, recipientHost, recipientPort);

		return ReadSocks4Response();
	}

	private void WriteSocks4Request(byte cmd, IPAddress addr, string host, int port)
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

		// The fixed part is 9 bytes: VN, CD, 2 port bytes, 4 address bytes and the USERID
		// terminator. SOCKS4A adds the host plus its own zero byte, so a 4-character user and the
		// host "example.com" give 9+4+11+1=25 bytes.
		int messageLength = 9 + UserName.Length;
		if (addr == null)
			messageLength += host.Length + 1;

		// The CONNECT and BIND request
		//
		// +----+----+----+----+----+----+----+----+----+----+....+----+
		// | VN | CD | DSTPORT |      DSTIP        | USERID       |NULL|
		// +----+----+----+----+----+----+----+----+----+----+....+----+
		//   1    1      2              4           variable       1
		//
		byte[] msg = new byte[messageLength];
		msg[0] = 0x04; // VN
		msg[1] = cmd; // CD
		msg[2] = (byte)(port >> 8); // DSTPORT
		msg[3] = (byte)(port & 0xFF); // DSTPORT
		long dstip = addr == null ? 0x01000000L : GetAddressValue(addr);
		msg[4] = (byte)(dstip & 0xFF); // DSTIP
		msg[5] = (byte)((dstip >> 8) & 0xFF); // DSTIP
		msg[6] = (byte)((dstip >> 16) & 0xFF); // DSTIP
		msg[7] = (byte)((dstip >> 24) & 0xFF); // DSTIP

		// USERID starts at offset 8. The byte after it stays 0 from allocation and serves as the
		// NULL terminator.
		Encoding.GetBytes(UserName, 0, UserName.Length, msg, 8);

		if (addr == null)
		{	// SOCKS 4A
			// The host starts just past the USERID terminator, and the array's last byte stays 0
			// as the host's terminator.
			Encoding.GetBytes(host, 0, host.Length, msg, UserName.Length + 9);
		}

		SendAll(msg);
	}

	private EndPoint ReadSocks4Response()
	{
		byte[] resp = new byte[8];

		// read first 8 bytes
		int readPos = Socket.Receive(resp, 0, 8, SocketFlags.None);
		while (readPos < 8)
		{
			int read = Socket.Receive(resp, readPos, 8 - readPos, SocketFlags.None);
			if (read == 0)
				break;

			readPos += read;
		}

		// Whatever was read is logged before the length check, so a short reply still shows up in
		// the log.
		if (readPos > 0)
			WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(31215), resp, 0, readPos);

		if (readPos < 8)
			throw new ProxySocketException(StringLookup.GetString(17363), ProxySocketExceptionStatus.ConnectionClosed);

		// The reply code is in byte 1. Only 0x5A means success, and any other value is thrown with
		// the code attached.
		switch (resp[1])
		{
			case 0x5A:  // Request granted
				break;

			default:
				throw new ProxySocketException(StringUtilities.Format(StringLookup.GetString(18473), new object[] { resp[1] }), ProxySocketExceptionStatus.ProtocolError, resp[1]);
		}

		WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(18628), new object[0]);

		// Bytes 2 to 7 hold the reply's port and then its address.
		return GetEndPointFromRawIP(resp, 2);
	}

	private EndPoint GetEndPointFromRawIP(byte[] bytes, int offset)
	{
		int port = (bytes[offset + 0] << 8) + bytes[offset + 1];
		long ipAddr = (uint)((bytes[offset + 5] << 24) + (bytes[offset + 4] << 16) + (bytes[offset + 3] << 8) + bytes[offset + 2]);
		return new IPEndPoint(ipAddr, port);
	}
}
