using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Xunit;

// TlsSocket3.ApplySettings refuses the TLS socket through the licence check, so these tests start
// behind it on TlsSocket2, whose Handshake runs TlsHandshake in either role.
// Hidden texts stop two paths, so the full handshake here is SSL 3.0 with anonymous Diffie-Hellman:
// - TLS 1.0-1.2 derive the master secret with CombinedPrfDeriveBytes, which encodes its label with
//   TextEncodings.AsciiEncoding, an encoding looked up by a hidden name: both sides stop there.
// - A certificate's key algorithm is read by comparing its OID with hidden texts, so a server with
//   an RSA certificate finds no suite its key can serve (ServerHello2, HandshakeFailure).
public class TlsTests
{
	// RFC 2409 second Oakley group (1024-bit MODP), generator 2.
	private static readonly byte[] OakleyPrime = HexToBytes(
		"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
		"EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
		"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF");

	private static byte[] HexToBytes(string hex)
	{
		byte[] result = new byte[hex.Length / 2];
		for (int i = 0; i < result.Length; i++)
			result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
		return result;
	}

	private sealed class Pair : IDisposable
	{
		public TlsSocket2 Client;
		public TlsSocket2 Server;
		public Exception ClientError;
		public Exception ServerError;

		public Pair(TlsSettings clientSettings, TlsSettings serverSettings)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				client.Connect(listener.LocalEndpoint);
				Socket server = listener.AcceptSocket();
				client.ReceiveTimeout = server.ReceiveTimeout = 10000;
				Client = new TlsSocket2(client);
				Server = new TlsSocket2(server);
			}
			finally
			{
				listener.Stop();
			}
			serverSettings.Entity = KeyUsage.Server;
			Client.Settings = clientSettings;
			Server.Settings = serverSettings;
		}

		public void Handshake()
		{
			Task server = Task.Run(() => Server.Handshake());
			try { Client.Handshake(); }
			catch (Exception e) { ClientError = e; }
			try { Assert.True(server.Wait(15000), "server handshake timed out"); }
			catch (AggregateException e) { ServerError = e.InnerException; }
		}

		public void Dispose()
		{
			Client.Close();
			Server.Close();
		}
	}

	private static TlsSettings Settings(TlsVersion version, TlsCipherSuite suites)
	{
		TlsSettings settings = new TlsSettings();
		settings.Version = version;
		settings.CipherSuites = suites;
		DiffieHellmanParameters group = new DiffieHellmanParameters();
		group.P = OakleyPrime;
		group.G = new byte[] { 2 };
		settings.DiffieHellmanGroup = group;
		return settings;
	}

	private static byte[] ReceiveExactly(TlsSocket2 socket, int count)
	{
		byte[] buffer = new byte[count];
		int offset = 0;
		while (offset < count)
		{
			int n = socket.Receive(buffer, offset, count - offset);
			Assert.True(n > 0, "connection ended early");
			offset += n;
		}
		return buffer;
	}

	// The side that refuses sends the alert it raised (the error's cause); the peer ends on the
	// received alert, and neither side has a cipher.
	private static void AssertAlert(AlertCode expected, Pair pair)
	{
		TlsException server = Assert.IsType<TlsException>(Assert.IsType<TlsException>(pair.ServerError).InnerException);
		Assert.Equal((byte)expected, server.Alert.Description);
		TlsException client = Assert.IsType<TlsException>(Assert.IsType<TlsException>(pair.ClientError).InnerException);
		Assert.True(client.AlertReceived);
		Assert.Null(pair.Client.Cipher);
		Assert.Null(pair.Server.Cipher);
	}

	[Fact]
	public void Handshake_ClientAndServerAgreeOnKeys_DataPassesBothWays()
	{
		const TlsCipherSuite Suite = TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA;
		using (Pair pair = new Pair(Settings(TlsVersion.SSL30, Suite), Settings(TlsVersion.SSL30, Suite)))
		{
			pair.Handshake();
			Assert.Null(pair.ClientError);
			Assert.Null(pair.ServerError);
			Assert.Equal(TlsProtocol.SSL30, pair.Client.Cipher.Protocol);
			Assert.Equal(TlsProtocol.SSL30, pair.Server.Cipher.Protocol);

			// More than one 16 KB record each way: every record is sealed by one side's write keys
			// and opened by the other side's read keys.
			byte[] upload = new byte[40000];
			new Random(1).NextBytes(upload);
			Task send = Task.Run(() => pair.Client.Send(upload, 0, upload.Length));
			Assert.Equal(upload, ReceiveExactly(pair.Server, upload.Length));
			Assert.True(send.Wait(10000));

			byte[] download = System.Text.Encoding.ASCII.GetBytes("reply from the server");
			pair.Server.Send(download, 0, download.Length);
			Assert.Equal(download, ReceiveExactly(pair.Client, download.Length));

			// The asynchronous calls take the same paths: BeginSend sends and BeginReceive receives.
			byte[] received = new byte[download.Length];
			IAsyncResult receive = pair.Server.BeginReceive(received, 0, received.Length, SocketFlags.None, null, null);
			IAsyncResult sent = pair.Client.BeginSend(download, 0, download.Length, SocketFlags.None, null, null);
			Assert.Equal(download.Length, pair.Client.EndSend(sent));
			Assert.Equal(download.Length, pair.Server.EndReceive(receive));
			Assert.Equal("reply from the server", System.Text.Encoding.ASCII.GetString(received));

			// Close disposes the owned stream after the handshake too. A NoDelay lazy transport
			// (the kind TlsSocket3 owns) builds its connection on Dispose only to dispose it.
			bool disposed = false;
			pair.Client.SetOwnedStream(new LazyTransport(() => { disposed = true; return NullConnection.Instance; }, ConnectionOptions.NoDelay));
			pair.Client.Close();
			Assert.True(disposed);
		}
	}

	// RFC 8446 4.1.3: a TLS 1.3 ServerHello whose random is SHA-256 of "HelloRetryRequest" is a
	// HelloRetryRequest.
	[Fact]
	public void ServerHello_WithHelloRetryRequestRandom_IsRetryRequest()
	{
		// Header, version 3.3, random, empty session id, suite 13 01, no compression, no extensions.
		byte[] message = new byte[44];
		message[0] = 2;
		message[3] = 40;
		message[4] = message[5] = 3;
		HexToBytes("CF21AD74E59A6111BE1D8C021E65B891C2A211167ABB8C5E079E09E2C8A8339C").CopyTo(message, 6);
		message[39] = 0x13;
		message[40] = 0x01;
		ServerHelloMessage hello = (ServerHelloMessage)new ServerHelloReader(new ExtensionPolicy()).Read((Segment<byte>)message).Value.GetValue();
		Assert.True(hello.IsRetryRequest);
	}

	[Fact]
	public void Handshake_NoCommonSuite_ServerRefusesAndClientGetsHandshakeFailureAlert()
	{
		using (Pair pair = new Pair(Settings(TlsVersion.SSL30, TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA),
			Settings(TlsVersion.SSL30, TlsCipherSuite.DH_anon_WITH_DES_CBC_SHA)))
		{
			pair.Handshake();
			AssertAlert(AlertCode.HandshakeFailure, pair);
		}
	}

	[Fact]
	public void Handshake_NoCommonVersion_ClientGetsAlert()
	{
		const TlsCipherSuite Suite = TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA;
		using (Pair pair = new Pair(Settings(TlsVersion.SSL30, Suite), Settings(TlsVersion.TLS12, Suite)))
		{
			pair.Handshake();
			AssertAlert(AlertCode.ProtocolVersion, pair);
		}
	}

	// TLS 1.2 goes through the hello exchange and the Diffie-Hellman key exchange messages; both
	// sides then stop deriving the master secret (hidden encoding name of the PRF label).
	[Fact]
	public void Handshake_Tls12_NegotiatesUpToMasterSecret()
	{
		const TlsCipherSuite Suite = TlsCipherSuite.DH_anon_WITH_AES_128_CBC_SHA256;
		using (Pair pair = new Pair(Settings(TlsVersion.TLS12, Suite), Settings(TlsVersion.TLS10 | TlsVersion.TLS12, Suite)))
		{
			List<TlsDebugEventType> received = new List<TlsDebugEventType>();
#pragma warning disable 618
			pair.Client.DebugLevel = TlsDebugLevel.Debug;
#pragma warning restore 618
			pair.Client.TlsDebugInternal += (sender, e) => { if (e.Source == ProxyType2.Received) lock (received) received.Add(e.EventType); };

			pair.Handshake();
			Assert.Contains(TlsDebugEventType.ServerHello, received);
			Assert.Contains(TlsDebugEventType.ServerKeyExchange, received);
			Assert.Contains(TlsDebugEventType.ServerHelloDone, received);
			TlsException server = Assert.IsType<TlsException>(pair.ServerError);
			Assert.IsType<ArgumentException>(server.InnerException);
			Assert.NotNull(pair.ClientError);
		}
	}
}
