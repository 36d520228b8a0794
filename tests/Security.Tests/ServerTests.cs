using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;
using Xunit;

// `new ProtocolHost()` stops at a hidden text (SftpSession refuses UTF-8, #115435), so these tests
// join the host as ProtocolHost does without its settings object: a ServerHost, the SFTP listener
// item ProtocolHost.StartListening* makes for ServerProtocol.Sftp (FileLoader), a host key, and the
// UserCollection ProtocolHost builds over the host's account table.
public class ServerTests
{
	private static readonly SshPrivateKey HostKey = NewKey();
	private static readonly SshPrivateKey OtherKey = NewKey();

	private static SshPrivateKey NewKey()
	{
		using (var rsa = new RSACryptoServiceProvider(1024))
			return new SshPrivateKey(rsa.ExportParameters(true));
	}

	private sealed class Server : IDisposable
	{
		public readonly ServerHost Host = new ServerHost();
		public readonly UserCollection Users;
		public readonly IPEndPoint EndPoint = new IPEndPoint(IPAddress.Loopback, 0);

		public Server()
		{
			Host.PrivateKeys.Add(HostKey);
			Users = new UserCollection(Host.AccountsByName);
			Users.AddUserWithRole("alice", "secret", Path.GetTempPath());
			Host.ListenOn(EndPoint, new FileLoader());
		}

		// Connects a client, reads the server's identification line and returns the session the
		// SSH listener made for it. The client's own identification line is never accepted here
		// (its prefix is a hidden text, #13085), so the session stays before key exchange.
		public ThreadSession Connect(TcpClient client, out string identification)
		{
			client.Connect(IPAddress.Loopback, EndPoint.Port);
			identification = ReadSome(client);
			var listener = Host.GetActiveListeners().Single();
			for (int i = 0; i < 100; i++)
			{
				ThreadSession session = listener.EnumerateSessions().SingleOrDefault();
				if (session != null)
					return session;
				Thread.Sleep(50);
			}
			throw new TimeoutException();
		}

		public ISshKeyHandler Authenticator(ThreadSession session, string userName)
		{
			// The one service name the authenticator takes is a hidden text; its placeholder stands for it.
			return new SshAuthenticator(Host, Host.GetActiveListeners().Single(), session, session.RemoteEndPoint, StringLookup.GetString(15623), userName);
		}

		public void Dispose()
		{
			if (Host.IsStarted)
				Host.Stop();
			Host.Dispose();
		}
	}

	private static string ReadSome(TcpClient client)
	{
		var stream = client.GetStream();
		stream.ReadTimeout = 5000;
		var buffer = new byte[256];
		int n = stream.Read(buffer, 0, buffer.Length);
		return Encoding.ASCII.GetString(buffer, 0, n);
	}

	private static void WaitFor(Func<bool> condition)
	{
		for (int i = 0; i < 100 && !condition(); i++)
			Thread.Sleep(50);
		Assert.True(condition());
	}

	// Test double: the program's log writers cannot be made to fail. This one fails for the SSH
	// transport's entries only (their area is hidden text #28296), as a broken log target would.
	private sealed class FailingTransportLog : ILogWriter
	{
		public LogLevel Level { get { return LogLevel.Info; } set { } }
		public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			if (area == StringLookup.GetString(28296))
				throw new IOException("log target gone");
		}
		public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int count) { }
	}

	[Fact]
	public void StartStop_AcceptsLoopbackClientWithIdentificationLine_AndClosesPortOnStop()
	{
		using (var server = new Server())
		using (var client = new TcpClient())
		{
			EndPoint accepting = null;
			server.Host.ConnectionAccepting += (s, e) => accepting = e.RemoteEndPoint;
			server.Host.Start();
			Assert.True(server.Host.IsStarted);
			Assert.NotEqual(0, server.EndPoint.Port);

			string identification;
			server.Connect(client, out identification);
			Assert.StartsWith("SSH-2.0-", identification);
			Assert.Equal(client.Client.LocalEndPoint, accepting);

			server.Host.Stop();
			Assert.False(server.Host.IsStarted);
			using (var late = new TcpClient())
				Assert.Throws<SocketException>(() => late.Connect(IPAddress.Loopback, server.EndPoint.Port));
		}
	}

	[Fact]
	public void Start_WithoutHostKey_IsRefusedAndLeavesServerStopped()
	{
		using (var server = new Server())
		{
			server.Host.PrivateKeys.Clear();
			Assert.Throws<InvalidOperationException>(() => server.Host.Start());
			Assert.False(server.Host.IsStarted);
			// The key collection is writable again after the failed start.
			server.Host.PrivateKeys.Add(HostKey);
			server.Host.Start();
			Assert.True(server.Host.IsStarted);
		}
	}

	[Fact]
	public void ConnectionAccepting_RefusalOrThrowingHandler_ClosesSocketWithoutIdentification()
	{
		using (var server = new Server())
		{
			bool refuse = true;
			server.Host.ConnectionAccepting += (s, e) =>
			{
				if (refuse) e.Allowed = false;
				else throw new InvalidOperationException("handler fault");
			};
			server.Host.Start();
			foreach (bool r in new[] { true, false })
			{
				refuse = r;
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, server.EndPoint.Port);
					Assert.Equal("", ReadSome(client));
				}
			}
			Assert.Empty(server.Host.GetActiveListeners().Single().EnumerateSessions());
		}
	}

	[Fact]
	public void PasswordLogin_AccountTableAcceptsOnlyTheRightPassword()
	{
		using (var server = new Server())
		using (var client = new TcpClient())
		{
			server.Host.Start();
			string identification;
			ThreadSession session = server.Connect(client, out identification);

			ISshKeyHandler auth = server.Authenticator(session, "alice");
			Assert.True(auth.IsServiceAllowed());
			Assert.Contains(StringLookup.GetString(25626), auth.GetAuthenticationMethods());

			KeyExchangeSettings ok = auth.Authenticate("secret");
			Assert.NotNull(ok);
			Assert.False(ok.HasAlgorithms);
			Assert.Same(server.Users["alice"], ok.Session.GetUser());

			Assert.Null(auth.Authenticate("wrong"));
			Assert.Null(auth.Authenticate((string)null));
			Assert.Null(server.Authenticator(session, "bob").Authenticate("secret"));
		}
	}

	[Fact]
	public void PublicKeyLogin_AuthenticationRequestedAssignsTheAccountForTheKnownKeyOnly()
	{
		using (var server = new Server())
		using (var client = new TcpClient())
		{
			var known = new SshPublicKey(HostKey.GetPublicKeyBlob());
			var other = new SshPublicKey(OtherKey.GetPublicKeyBlob());
			var seen = new List<string>();
			server.Host.AuthenticationRequested += (s, e) =>
			{
				// The user name arrives in HostName (the base event data's first value).
				seen.Add(e.HostName);
				if (e.PublicKey != null && e.PublicKey.Fingerprint.ToArray().SequenceEqual(known.Fingerprint.ToArray()))
					e.SetTransport(server.Users[e.HostName]);
			};
			server.Host.Start();
			string identification;
			ThreadSession session = server.Connect(client, out identification);
			ISshKeyHandler auth = server.Authenticator(session, "alice");

			KeyExchangeSettings ok = auth.Authenticate(known);
			Assert.NotNull(ok);
			Assert.Same(server.Users["alice"], ok.Session.GetUser());
			Assert.Null(auth.Authenticate(other));
			// With a handler attached the account table is not consulted, so a right password the
			// handler does not accept is refused.
			Assert.Null(auth.Authenticate("secret"));
			Assert.Equal(new[] { "alice", "alice", "alice" }, seen);
		}
	}

	[Fact]
	public void SessionStartingAndSessionClosing_FireForTheClientsSession()
	{
		using (var server = new Server())
		using (var client = new TcpClient())
		{
			ThreadSession starting = null, closing = null;
			server.Host.SessionStarting += (s, e) => { starting = e.Session; e.RestrictMethods(FileAttributesFlags.Password | FileAttributesFlags.PublicKey); };
			server.Host.SessionClosing += (s, e) => closing = e.Session;
			server.Host.Options.Mode = FileAttributesFlags.PublicKey;
			server.Host.Start();
			string identification;
			ThreadSession session = server.Connect(client, out identification);

			// The handler can only narrow the configured methods: public key alone is offered.
			Assert.Equal(new[] { StringLookup.GetString(21089) }, server.Authenticator(session, "alice").GetAuthenticationMethods());
			Assert.Same(session, starting);

			client.Close();
			WaitFor(() => closing != null);
			Assert.Same(session, closing);
			Assert.Empty(server.Host.GetActiveListeners().Single().EnumerateSessions());
		}
	}

	[Fact]
	public void ErrorOccurred_FiresWhenTheSessionCannotStart()
	{
		using (var server = new Server())
		using (var client = new TcpClient())
		{
			ExceptionEventArgs error = null;
			bool closed = false;
			server.Host.LogWriter = new FailingTransportLog();
			server.Host.ErrorOccurred += (s, e) => error = e;
			server.Host.SessionClosing += (s, e) => closed = true;
			server.Host.Start();

			client.Connect(IPAddress.Loopback, server.EndPoint.Port);
			WaitFor(() => error != null);
			Assert.IsType<IOException>(error.Exception.InnerException);
			Assert.Equal(client.Client.LocalEndPoint, error.Session.RemoteEndPoint);
			Assert.Equal("", ReadSome(client));
			Assert.False(closed);
		}
	}

	[Fact]
	public void UserAuthRequest_ForAnUnknownService_IsRefusedThroughTheSessionsAuthenticator()
	{
		using (var server = new Server())
		using (var client = new TcpClient())
		{
			server.Host.Start();
			string identification;
			ThreadSession session = server.Connect(client, out identification);
			PacketHandler handler = ((SshSession)session.State).CreateAuthenticator();

			var packet = new BinaryBuffer();
			((IHandler)new UserAuthRequestPacket("alice", "no-such-service", "secret")).Handle(packet);
			var payload = new BinaryBuffer(packet.ToArray());
			Assert.Equal((byte)SshPacketType.SSH_MSG_USERAUTH_REQUEST, payload.ReadByte());

			var ex = Assert.Throws<ProtocolException>(() => handler.HandlePacket(SshPacketType.SSH_MSG_USERAUTH_REQUEST, payload));
			Assert.Equal(SshDisconnectReason.ServiceNotAvailable, ex.ErrorKind);
		}
	}
}
