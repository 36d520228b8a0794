using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net;
using Xunit;

// Hidden texts stop two jobs part way:
// - HttpClientBase writes the request line, header lines and line breaks with hidden formats, and
//   HttpClientResponse matches the status line against a hidden pattern, so no response is read
//   past its status line (ServerProtocolViolation); the request body and its chunk framing take no
//   hidden text.
// - HttpConnectProxyConnector compares the reply's first five characters with a hidden prefix, so
//   a CONNECT reply is refused (ServerProtocolViolation) after the request has gone out.
// SocksClientSession is a SOCKS5 server: SOCKS5 clients connect through it, and a SOCKS4 client is
// refused by it.
public class HttpAndProxyTests
{
	private const int Wait = 10000;

	// HttpProxyConnection, the program's HttpClientBase, builds its Uri from a hidden format and
	// cannot be made, so this small subclass opens the connection with the project's ProxiedSocket.
	private sealed class DirectHttpClient : HttpClientBase
	{
		public DirectHttpClient(int port) : base(new Uri("http://127.0.0.1:" + port + "/"))
		{
			LogSuppressed = true;
			Timeout = Wait;
		}

		protected override ITimedStream CreateConnection(string host, int port, bool secure)
		{
			ProxiedSocket socket = new ProxiedSocket();
			socket.Timeout = Wait;
			socket.Connect(host, port);
			return socket;
		}
	}

	private static TcpListener Listen()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return listener;
	}

	private static int PortOf(TcpListener listener) { return ((IPEndPoint)listener.LocalEndpoint).Port; }

	private static Socket Accept(TcpListener listener)
	{
		Task<Socket> accept = listener.AcceptSocketAsync();
		Assert.True(accept.Wait(Wait), "no connection arrived");
		Socket socket = accept.Result;
		socket.ReceiveTimeout = Wait;
		return socket;
	}

	// Reads until the received bytes end with the given tail.
	private static byte[] ReadUntilEndsWith(Socket socket, byte[] tail)
	{
		MemoryStream received = new MemoryStream();
		byte[] buffer = new byte[4096];
		while (!Encoding.ASCII.GetString(received.ToArray()).EndsWith(Encoding.ASCII.GetString(tail), StringComparison.Ordinal))
		{
			int n = socket.Receive(buffer);
			Assert.True(n > 0, "peer closed early");
			received.Write(buffer, 0, n);
		}
		return received.ToArray();
	}

	[Fact]
	public void Http_RequestBodyFollowsHeaders_StatusLineRefusedByHiddenPattern()
	{
		byte[] body = Encoding.ASCII.GetBytes("name=value&other=1");
		TcpListener listener = Listen();
		try
		{
			byte[] request = null;
			Task server = Task.Run(() =>
			{
				using (Socket s = Accept(listener))
				{
					request = ReadUntilEndsWith(s, body);
					s.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"));
				}
			});
			using (DirectHttpClient client = new DirectHttpClient(PortOf(listener)))
			{
				client.SendRequestWithHeaders("POST", "/form", null);
				client.SetRequestBody(new MemoryStream(body), false, body.Length, null);
				HttpException error = Assert.Throws<HttpException>(() => client.GetResponse());
				Assert.Equal(HttpExceptionStatus.ServerProtocolViolation, error.Status);
				// The failed request frees the client and drops the connection.
				Assert.Null(client.Target);
			}
			Assert.True(server.Wait(Wait));
			Assert.True(request.Length > body.Length, "headers came before the body");
		}
		finally
		{
			listener.Stop();
		}
	}

	[Fact]
	public void Http_ChunkedBody_SentAsChunksEndedByZeroChunk()
	{
		byte[] body = Encoding.ASCII.GetBytes("chunked payload");
		byte[] lastChunk = Encoding.ASCII.GetBytes("0\r\n\r\n");
		TcpListener listener = Listen();
		try
		{
			string request = null;
			Task server = Task.Run(() =>
			{
				using (Socket s = Accept(listener))
					request = Encoding.ASCII.GetString(ReadUntilEndsWith(s, lastChunk));
			});
			using (DirectHttpClient client = new DirectHttpClient(PortOf(listener)))
			{
				client.SendRequestWithHeaders("POST", "/upload", null);
				client.SetRequestBody(new MemoryStream(body), true, null, null);
				Assert.Throws<HttpException>(() => client.GetResponse());
			}
			Assert.True(server.Wait(Wait));
			// Each chunk is its size line, CR LF, the data and CR LF; the size line is formatted with
			// a hidden format, so only the frame around the data is checked.
			Assert.EndsWith("\r\nchunked payload\r\n0\r\n\r\n", request);
		}
		finally
		{
			listener.Stop();
		}
	}

	[Fact]
	public void Http_ServerClosesWithoutAnswer_ThreeAttemptsThenConnectionClosed()
	{
		TcpListener listener = Listen();
		try
		{
			int connections = 0;
			Task server = Task.Run(() =>
			{
				for (int i = 0; i < 3; i++)
				{
					using (Socket s = Accept(listener))
					{
						s.Receive(new byte[4096]);
						Interlocked.Increment(ref connections);
						s.Shutdown(SocketShutdown.Both);
					}
				}
			});
			using (DirectHttpClient client = new DirectHttpClient(PortOf(listener)))
			{
				client.SendRequest("/");
				HttpException error = Assert.Throws<HttpException>(() => client.GetResponse());
				Assert.Equal(HttpExceptionStatus.ConnectionClosed, error.Status);
			}
			Assert.True(server.Wait(Wait));
			Assert.Equal(3, connections);
		}
		finally
		{
			listener.Stop();
		}
	}

	[Fact]
	public void Http_CancelAfterRequestSent_ResponseRefusedAsCanceled()
	{
		TcpListener listener = Listen();
		try
		{
			// The server never answers; it reads until the client closes the connection.
			Task server = Task.Run(() =>
			{
				using (Socket s = Accept(listener))
					while (s.Receive(new byte[4096]) > 0) { }
			});
			using (DirectHttpClient client = new DirectHttpClient(PortOf(listener)))
			{
				client.SendRequest("/");
				client.Cancel();
				HttpException error = Assert.Throws<HttpException>(() => client.GetResponse());
				Assert.Equal(HttpExceptionStatus.RequestCanceled, error.Status);
			}
			Assert.True(server.Wait(Wait));
		}
		finally
		{
			listener.Stop();
		}
	}

	// On a kept-alive connection a read larger than what has arrived returns the bytes that came.
	[Fact]
	public void SocketReader_ReadLargerThanArrived_ReturnsWhatArrived()
	{
		TcpListener listener = Listen();
		try
		{
			using (DirectHttpClient client = new DirectHttpClient(PortOf(listener)))
			using (ProxiedSocket socket = new ProxiedSocket())
			{
				client.Timeout = 1000;
				socket.Connect(new IPEndPoint(IPAddress.Loopback, PortOf(listener)));
				using (Socket peer = Accept(listener))
				{
					SocketReader reader = new SocketReader(socket, client);
					byte[] message = Encoding.ASCII.GetBytes("short body");
					peer.Send(message);
					byte[] received = new byte[64];
					Assert.Equal(message.Length, reader.Receive(received, 0, received.Length));
					Assert.Equal(message, Slice(received, message.Length));
				}
			}
		}
		finally
		{
			listener.Stop();
		}
	}

	// A never-connected socket fails its shutdown; closing the wrapper still disposes it.
	[Fact]
	public void StreamWrapper_ShutdownFails_SocketStillClosed()
	{
		Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		StreamWrapper wrapper = new StreamWrapper(new SocketWrapper(raw));
		wrapper.Dispose();
		Assert.Throws<ObjectDisposedException>(() => raw.Available);
	}

	// A SOCKS5 listener as the program runs one: each accepted socket gets a SocksClientSession.
	private sealed class SocksProxy : IDisposable
	{
		private readonly TcpListener listener = Listen();
		public readonly ListenerSettings Settings = new ListenerSettings();
		public SocksClientSession Session;
		public Task Run;

		public SocksProxy()
		{
			Settings.LogContext = new ScopedLogWriter(null, null, null);
			Settings.ConnectRequestHandler = endPoint =>
			{
				Socket target = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				target.Connect(endPoint);
				return Task.FromResult(new ConnectionInfo(new SocketConnection(target), target.LocalEndPoint, target.RemoteEndPoint));
			};
			Task.Run(() =>
			{
				Socket accepted = listener.AcceptSocket();
				Session = new SocksClientSession(accepted, new ConnectionAcceptor(Settings));
				Run = Session.RunAsync();
				// A session that fails or ends releases its connections.
				Run.ContinueWith(t => Session.Dispose());
			});
		}

		public int Port { get { return PortOf(listener); } }

		public void Dispose()
		{
			listener.Stop();
			if (Session != null)
				Session.Dispose();
		}
	}

	// Echoes what one client sends until it closes.
	private static TcpListener EchoServer()
	{
		TcpListener listener = Listen();
		Task.Run(() =>
		{
			using (Socket s = listener.AcceptSocket())
			{
				byte[] buffer = new byte[4096];
				int n;
				while ((n = s.Receive(buffer)) > 0)
					s.Send(buffer, 0, n, SocketFlags.None);
			}
		});
		return listener;
	}

	// The target is given as an end point, not as the text "127.0.0.1": NetworkHelper.ParseEndPoint
	// reads IPv4 text with a hidden pattern, so address text would travel as a host name.
	private static ProxiedSocket ConnectVia(ProxyType type, int proxyPort, int targetPort, string userName, string password)
	{
		return ConnectVia(type, proxyPort, new IPEndPoint(IPAddress.Loopback, targetPort), userName, password);
	}

	private static ProxiedSocket ConnectVia(ProxyType type, int proxyPort, EndPoint target, string userName, string password)
	{
		Proxy proxy = new Proxy();
		proxy.ProxyType = type;
		proxy.Host = "127.0.0.1";
		proxy.Port = proxyPort;
		proxy.UserName = userName;
		proxy.Password = password;
		ProxiedSocket socket = new ProxiedSocket(proxy);
		socket.Timeout = Wait;
		socket.Connect(target);
		return socket;
	}

	private static void AssertEcho(ProxiedSocket socket)
	{
		byte[] message = Encoding.ASCII.GetBytes("through the proxy");
		socket.Send(message, 0, message.Length);
		byte[] echoed = new byte[message.Length];
		int offset = 0;
		while (offset < echoed.Length)
		{
			int n = socket.Receive(echoed, offset, echoed.Length - offset);
			Assert.True(n > 0, "connection ended early");
			offset += n;
		}
		Assert.Equal(message, echoed);
	}

	[Fact]
	public void Socks5_ConnectThroughSocksClientSession_DataPassesBothWays()
	{
		TcpListener echo = EchoServer();
		using (SocksProxy proxy = new SocksProxy())
		using (ProxiedSocket socket = ConnectVia(ProxyType.Socks5, proxy.Port, PortOf(echo), null, null))
		{
			AssertEcho(socket);
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, PortOf(echo)), proxy.Session.TargetEndPoint);
		}
		echo.Stop();
	}

	[Fact]
	public void Socks5_UserNameAndPassword_WrongRefusedRightConnects()
	{
		TcpListener echo = EchoServer();
		AuthenticateHandler check = (user, password) => Task.FromResult(user == "alice" && password == "secret");
		using (SocksProxy proxy = new SocksProxy())
		{
			proxy.Settings.Authenticator = check;
			ProxySocketException error = Assert.Throws<ProxySocketException>(() => ConnectVia(ProxyType.Socks5, proxy.Port, PortOf(echo), "alice", "wrong"));
			Assert.Equal(ProxySocketExceptionStatus.ProtocolError, error.Status);
		}
		using (SocksProxy proxy = new SocksProxy())
		{
			proxy.Settings.Authenticator = check;
			using (ProxiedSocket socket = ConnectVia(ProxyType.Socks5, proxy.Port, PortOf(echo), "alice", "secret"))
				AssertEcho(socket);
		}
		echo.Stop();
	}

	[Fact]
	public void Socks5_TargetNotAllowed_ClientGetsReplyCode()
	{
		using (SocksProxy proxy = new SocksProxy())
		{
			proxy.Settings.ConnectRequestHandler = endPoint => Task.FromResult<ConnectionInfo>(null);
			ProxySocketException error = Assert.Throws<ProxySocketException>(() => ConnectVia(ProxyType.Socks5, proxy.Port, 9, null, null));
			Assert.Equal(ProxySocketExceptionStatus.ProtocolError, error.Status);
			Assert.Equal(2, error.ErrorCode);
		}
	}

	// A target that drops its connection ends the client's connection too.
	[Fact]
	public void Socks5_TargetResets_ClientSeesEndOfStream()
	{
		TcpListener target = Listen();
		Task reset = Task.Run(() =>
		{
			Socket s = Accept(target);
			s.LingerState = new LingerOption(true, 0);
			s.Close();
		});
		using (SocksProxy proxy = new SocksProxy())
		using (ProxiedSocket socket = ConnectVia(ProxyType.Socks5, proxy.Port, PortOf(target), null, null))
		{
			Assert.True(reset.Wait(Wait));
			Assert.Equal(0, socket.Receive(new byte[16], 0, 16));
		}
		target.Stop();
	}

	// SocksClientSession serves SOCKS version 5 only: a SOCKS4 request ends the session and the
	// client sees the connection close.
	[Fact]
	public void Socks4_RefusedBySocks5Session()
	{
		using (SocksProxy proxy = new SocksProxy())
		{
			ProxySocketException error = Assert.Throws<ProxySocketException>(() => ConnectVia(ProxyType.Socks4, proxy.Port, 9, null, null));
			Assert.Equal(ProxySocketExceptionStatus.ConnectionClosed, error.Status);
			Assert.True(proxy.Run.IsFaulted);
		}
	}

	// A SOCKS4a proxy run by the test: it checks the request, grants it and then echoes.
	[Fact]
	public void Socks4a_SendsUserAndHostName_ConnectsOnGrant()
	{
		TcpListener listener = Listen();
		try
		{
			byte[] request = null;
			Task server = Task.Run(() =>
			{
				using (Socket s = Accept(listener))
				{
					request = ReadUntilEndsWith(s, Encoding.ASCII.GetBytes("localhost\0"));
					s.Send(new byte[] { 0, 0x5A, 0, 0, 0, 0, 0, 0 });
					byte[] buffer = new byte[4096];
					int n = s.Receive(buffer);
					s.Send(buffer, 0, n, SocketFlags.None);
				}
			});
			using (ProxiedSocket socket = ConnectVia(ProxyType.Socks4a, PortOf(listener), new DnsEndPoint("localhost", 0x1F90), "bob", null))
				AssertEcho(socket);
			Assert.True(server.Wait(Wait));
			// VN 4, CD 1 (connect), port 8080, address 0.0.0.1 (name follows), user id, NUL, host, NUL.
			Assert.Equal("04-01-1F-90-00-00-00-01", BitConverter.ToString(request, 0, 8));
			Assert.Equal("bob\0localhost\0", Encoding.ASCII.GetString(request, 8, request.Length - 8));
		}
		finally
		{
			listener.Stop();
		}
	}

	// Closing a data connection that waits for its peer ends the wait.
	[Fact]
	public void DirectAccept_ClosedWhileWaiting_AcceptEnds()
	{
		TcpListener listener = Listen();
		try
		{
			using (ProxiedSocket control = new ProxiedSocket())
			using (ProxiedSocket data = new ProxiedSocket())
			{
				control.Connect(new IPEndPoint(IPAddress.Loopback, PortOf(listener)));
				data.GetRemoteEndPoint(control);
				Task<ISocket> accept = Task.Run(() => data.GetPeer());
				WaitHandle ended = ((IAsyncResult)accept).AsyncWaitHandle;
				Assert.False(ended.WaitOne(500), "accept ended with no peer");
				data.Close();
				Assert.True(ended.WaitOne(Wait), "accept still waits after Close");
			}
		}
		finally
		{
			listener.Stop();
		}
	}

	// Without a proxy the socket's asynchronous receive fills the buffer and its send delivers.
	[Fact]
	public void DirectSocket_BeginReceiveReadsAndBeginSendDelivers()
	{
		TcpListener listener = Listen();
		try
		{
			using (ProxiedSocket socket = new ProxiedSocket())
			{
				socket.Timeout = Wait;
				socket.Connect(new IPEndPoint(IPAddress.Loopback, PortOf(listener)));
				using (Socket peer = Accept(listener))
				{
					byte[] message = Encoding.ASCII.GetBytes("asynchronous");
					peer.Send(message);
					byte[] received = new byte[64];
					IAsyncResult receiving = socket.BeginReceive(received, 0, received.Length, SocketFlags.None, null, null);
					Assert.True(receiving.AsyncWaitHandle.WaitOne(Wait), "receive did not end");
					Assert.Equal(message.Length, socket.EndReceive(receiving));
					Assert.Equal(message, Slice(received, message.Length));

					IAsyncResult sending = socket.BeginSend(message, 0, message.Length, SocketFlags.None, null, null);
					Assert.True(sending.AsyncWaitHandle.WaitOne(Wait), "send did not end");
					Assert.Equal(message.Length, socket.EndSend(sending));
					Assert.Equal(message, ReadUntilEndsWith(peer, message));
				}
			}
		}
		finally
		{
			listener.Stop();
		}
	}

	private static byte[] Slice(byte[] data, int count)
	{
		byte[] result = new byte[count];
		Array.Copy(data, result, count);
		return result;
	}

	// HttpResponseStream inflates gzip bodies with GzipDecompressor. Here a member's 8-byte trailer
	// is split over two inputs in separate arrays, and the second also holds the next member.
	[Fact]
	public void Gzip_TrailerSplitAcrossInputs_NextMemberReadFromTheLaterInput()
	{
		byte[] text = Encoding.ASCII.GetBytes("one gzip member of several");
		MemoryStream packed = new MemoryStream();
		using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress, true))
			gzip.Write(text, 0, text.Length);
		byte[] member = packed.ToArray();
		byte[] first = Slice(member, member.Length - 4);
		byte[] second = new byte[4 + member.Length];
		Array.Copy(member, member.Length - 4, second, 0, 4);
		member.CopyTo(second, 4);

		GzipDecompressor decompressor = new GzipDecompressor();
		MemoryStream output = new MemoryStream();
		byte[] buffer = new byte[100];
		decompressor.SetInput(first, 0, first.Length, ReadOptions.None);
		while (decompressor.State == CompressionState.HasOutput)
			output.Write(buffer, 0, decompressor.Deflate(buffer, 0, buffer.Length));
		decompressor.SetInput(second, 0, second.Length, ReadOptions.None);
		Assert.Equal(CompressionState.Finished, decompressor.State);

		// The next member is parsed from the bytes that followed the trailer.
		Assert.True(decompressor.TryReadFromStream(new MemoryStream(), buffer));
		while (decompressor.State == CompressionState.HasOutput)
			output.Write(buffer, 0, decompressor.Deflate(buffer, 0, buffer.Length));
		Assert.Equal(CompressionState.Finished, decompressor.State);
		Assert.Equal(Encoding.ASCII.GetString(text) + Encoding.ASCII.GetString(text), Encoding.ASCII.GetString(output.ToArray()));
	}

	[Fact]
	public void HttpConnect_RequestNamesTarget_ReplyRefusedByHiddenPrefix()
	{
		TcpListener listener = Listen();
		try
		{
			string request = null;
			Task server = Task.Run(() =>
			{
				using (Socket s = Accept(listener))
				{
					request = Encoding.ASCII.GetString(ReadUntilEndsWith(s, Encoding.ASCII.GetBytes(StringLookup.GetString(28511))));
					s.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
				}
			});
			ProxySocketException error = Assert.Throws<ProxySocketException>(() => ConnectVia(ProxyType.HttpConnect, PortOf(listener), 8443, null, null));
			Assert.Equal(ProxySocketExceptionStatus.ServerProtocolViolation, error.Status);
			Assert.True(server.Wait(Wait));
			Assert.Contains("127.0.0.1", request);
			Assert.Contains("8443", request);
		}
		finally
		{
			listener.Stop();
		}
	}

	[Fact]
	public void IsIPAddress_HostNameIsNotAnAddress()
	{
		Assert.False(ProxiedSocket.IsIPAddress("localhost"));
	}
}
