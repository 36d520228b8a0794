using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net;
using Xunit;

// The server's subsystems driven through their own entry points. They normally sit under
// ProtocolHost/SshServerHost, whose constructor stops at a hidden encoding name, so the per-channel
// services are small test doubles: the program's own ISshTransport (LoadContext) gives no file
// system without a ProtocolHost, and its ISshStream is an SSH channel of a live session.
public class ServerSubsystemsTests : IDisposable
{
	// Test double of the per-connection services (see above).
	private class Transport : ISshTransport
	{
		public IFileSystem FileSystem;
		public string Home = "/";
		public List<Exception> Errors = new List<Exception>();
		public Func<string[], SessionLogger, int> Command; // an external command handler, run for every command
		public T GetOption<T>(ConnectionPhase option, T defaultValue) { return defaultValue; }
		public IFileSystem GetFileSystem() { return FileSystem; }
		public string GetHomeDirectory() { return Home; }
		public object Account { get { return null; } }
		public string UserName { get { return "tester"; } }
		public bool TryExecuteCommand(ISshSession session, ILogSink2 log, string command, CommandLineParser parser, out int exitCode, out ISshChannel channel) { exitCode = 0; channel = Command == null ? null : new CommandTask(session, command, new string[0], Command); return channel != null; }
		public Encoding GetEncoding() { return new UTF8Encoding(false); }
		public void ReportError(ISshStream stream, Exception error) { lock (Errors) Errors.Add(error); }
		public void Log(LogLevel level, string format, params object[] args) { }
	}

	// Test double of the SSH channel: collects what the subsystem sends to the client.
	private class Channel : ISshStream
	{
		private readonly MemoryStream data = new MemoryStream();
		public readonly ManualResetEvent Closed = new ManualResetEvent(false);
		public int? ExitCode;
		public int? ExtendedType; // the type of the last extended data sent
		public bool IsClosed { get { return Closed.WaitOne(0); } }
		public int ChannelId { get { return 0; } }
		public string ClientVersion { get { return "SSH-2.0-Test"; } }
		public int Write4(byte[] buffer, int offset, int count) { lock (data) { data.Write(buffer, offset, count); Monitor.PulseAll(data); } return count; }
		public int Write3(int channel, byte[] buffer, int offset, int count) { ExtendedType = channel; return count; }
		public void AdjustWindow() { }
		public void Close(int? exitCode) { ExitCode = exitCode; Closed.Set(); }
		public void SendEof() { }

		// Waits (bounded) until at least count bytes past offset have arrived.
		public byte[] Take(ref int offset, int count)
		{
			lock (data)
			{
				DateTime end = DateTime.UtcNow.AddSeconds(10);
				while (data.Length - offset < count)
				{
					TimeSpan left = end - DateTime.UtcNow;
					Assert.True(left > TimeSpan.Zero, "no reply");
					Monitor.Wait(data, left);
				}
				var result = new byte[count];
				Array.Copy(data.GetBuffer(), offset, result, 0, count);
				offset += count;
				return result;
			}
		}

		public string Text { get { lock (data) return Encoding.UTF8.GetString(data.ToArray()); } }
	}

	private readonly string root;
	private readonly string outside;

	public ServerSubsystemsTests()
	{
		root = Path.Combine(Path.GetTempPath(), "subsys-" + Guid.NewGuid().ToString("N"));
		outside = root + "-outside";
		Directory.CreateDirectory(root);
		Directory.CreateDirectory(outside);
	}

	public void Dispose()
	{
		try { Directory.Delete(root, true); } catch { }
		try { Directory.Delete(outside, true); } catch { }
	}

	// The user's root as the program builds it (LoggingSftpClient): a SubPathFileSystem over the
	// local disk, seen as "/".
	private Transport UserTransport()
	{
		return new Transport { FileSystem = new SubPathFileSystem(root, new LocalFileSystem()) };
	}

	// ---- SFTP ----

	private class Sftp
	{
		private readonly ISshWriter handler;
		public readonly Channel Channel = new Channel();
		private int read;
		private int nextId = 1;

		public Sftp(Transport transport)
		{
			handler = new SftpRequestHandler(transport, transport.FileSystem);
			handler.Attach(Channel, null);
			handler.Start();
			var init = new List<byte> { 1 };
			init.AddRange(Int(3));
			Packet(init);
			Assert.Equal(2, Reply()[0]); // VERSION
		}

		public static byte[] Int(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
		public static byte[] Str(byte[] s) { var r = new List<byte>(Int(s.Length)); r.AddRange(s); return r.ToArray(); }
		public static byte[] Str(string s) { return Str(Encoding.UTF8.GetBytes(s)); }

		private void Packet(List<byte> body)
		{
			var p = new List<byte>(Int(body.Count));
			p.AddRange(body);
			handler.Write(p.ToArray(), 0, p.Count);
		}

		private byte[] Reply()
		{
			byte[] len = Channel.Take(ref read, 4);
			return Channel.Take(ref read, (len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]);
		}

		// Sends one request and returns the reply's type and the bytes after its request id.
		public byte[] Request(ProtocolMessage type, params byte[][] fields)
		{
			var body = new List<byte> { (byte)type };
			int id = nextId++;
			body.AddRange(Int(id));
			foreach (var f in fields) body.AddRange(f);
			Packet(body);
			byte[] reply = Reply();
			Assert.Equal(id, (reply[1] << 24) | (reply[2] << 16) | (reply[3] << 8) | reply[4]);
			var rest = new byte[reply.Length - 4];
			rest[0] = reply[0];
			Array.Copy(reply, 5, rest, 1, reply.Length - 5);
			return rest;
		}

		// A STATUS reply's code (the type byte is checked).
		public static int Status(byte[] reply) { Assert.Equal(101, reply[0]); return (reply[1] << 24) | (reply[2] << 16) | (reply[3] << 8) | reply[4]; }

		public byte[] Handle(ProtocolMessage type, params byte[][] fields)
		{
			byte[] reply = Request(type, fields);
			Assert.Equal(102, reply[0]);
			var h = new byte[reply.Length - 1];
			Array.Copy(reply, 1, h, 0, h.Length);
			return h;
		}
	}

	private static readonly byte[] NoAttrs = Sftp.Int(0);
	private static readonly byte[] Offset0 = new byte[8];

	[Fact]
	public void Sftp_WritesReadsStatsAndClosesFilesUnderTheUsersRoot()
	{
		var sftp = new Sftp(UserTransport());
		byte[] content = Encoding.ASCII.GetBytes("hello sftp");

		byte[] h = sftp.Handle(ProtocolMessage.Open, Sftp.Str("/a.txt"), Sftp.Int((int)(ModeFlags.Write | ModeFlags.Create | ModeFlags.Truncate)), NoAttrs);
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Write, h, Offset0, Sftp.Str(content))));
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Close, h)));
		Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "a.txt")));

		h = sftp.Handle(ProtocolMessage.Open, Sftp.Str("/a.txt"), Sftp.Int((int)ModeFlags.Read), NoAttrs);
		byte[] data = sftp.Request(ProtocolMessage.Read, h, Offset0, Sftp.Int(4096));
		Assert.Equal(103, data[0]);
		Assert.Equal(Sftp.Str(content), data.Skip(1));
		Assert.Equal(1, Sftp.Status(sftp.Request(ProtocolMessage.Read, h, new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)content.Length }, Sftp.Int(4096)))); // EOF
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Close, h)));
		// a closed handle is gone
		Assert.Equal(4, Sftp.Status(sftp.Request(ProtocolMessage.Close, h)));

		byte[] attrs = sftp.Request(ProtocolMessage.Stat, Sftp.Str("/a.txt"));
		Assert.Equal(105, attrs[0]);
		Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)content.Length }, attrs.Skip(5).Take(8)); // size after the flags
		Assert.Equal(2, Sftp.Status(sftp.Request(ProtocolMessage.Stat, Sftp.Str("/missing.txt")))); // NoSuchFile
	}

	[Fact]
	public void Sftp_MakesListsRenamesAndDeletesUnderTheUsersRoot()
	{
		var sftp = new Sftp(UserTransport());
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.MkDir, Sftp.Str("/d"), NoAttrs)));
		Assert.True(Directory.Exists(Path.Combine(root, "d")));
		File.WriteAllText(Path.Combine(root, "d", "x.txt"), "x");

		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Rename, Sftp.Str("/d/x.txt"), Sftp.Str("/d/y.txt"))));
		Assert.True(File.Exists(Path.Combine(root, "d", "y.txt")));
		Assert.False(File.Exists(Path.Combine(root, "d", "x.txt")));

		// The listing mask is a hidden text (#48888), so the folder's own entries are not matched:
		// READDIR yields only the two entries for the folder and its parent, then EOF.
		byte[] h = sftp.Handle(ProtocolMessage.OpenDir, Sftp.Str("/d"));
		byte[] names = sftp.Request(ProtocolMessage.ReadDir, h);
		Assert.Equal(104, names[0]);
		Assert.Equal(Sftp.Int(2), names.Skip(1).Take(4));
		Assert.Equal(1, Sftp.Status(sftp.Request(ProtocolMessage.ReadDir, h)));
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Close, h)));

		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Remove, Sftp.Str("/d/y.txt"))));
		Assert.False(File.Exists(Path.Combine(root, "d", "y.txt")));
		Assert.Equal(2, Sftp.Status(sftp.Request(ProtocolMessage.Remove, Sftp.Str("/d/y.txt")))); // NoSuchFile
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.RmDir, Sftp.Str("/d"))));
		Assert.False(Directory.Exists(Path.Combine(root, "d")));
	}

	[Fact]
	public void Sftp_AbsolutePathOutsideTheRootStaysUnderIt()
	{
		string secret = Path.Combine(outside, "secret.txt");
		File.WriteAllText(secret, "secret");
		var sftp = new Sftp(UserTransport());

		Assert.Equal(2, Sftp.Status(sftp.Request(ProtocolMessage.Open, Sftp.Str(secret), Sftp.Int((int)ModeFlags.Read), NoAttrs)));
		Assert.Equal(2, Sftp.Status(sftp.Request(ProtocolMessage.Remove, Sftp.Str(secret))));
		Assert.True(File.Exists(secret));
	}

	[Fact]
	public void Sftp_RefusesMalformedRequests()
	{
		var sftp = new Sftp(UserTransport());
		// truncate without create
		Assert.Equal(4, Sftp.Status(sftp.Request(ProtocolMessage.Open, Sftp.Str("/a.txt"), Sftp.Int((int)(ModeFlags.Write | ModeFlags.Truncate)), NoAttrs)));
		// unknown mode bits
		Assert.Equal(4, Sftp.Status(sftp.Request(ProtocolMessage.Open, Sftp.Str("/a.txt"), Sftp.Int(0x100 | (int)ModeFlags.Read), NoAttrs)));
		Assert.False(File.Exists(Path.Combine(root, "a.txt")));
		// a write whose count runs past the packet writes nothing
		byte[] h = sftp.Handle(ProtocolMessage.Open, Sftp.Str("/a.txt"), Sftp.Int((int)(ModeFlags.Write | ModeFlags.Create)), NoAttrs);
		Assert.Equal(5, Sftp.Status(sftp.Request(ProtocolMessage.Write, h, Offset0, Sftp.Int(100), new byte[] { 1, 2, 3 })));
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.Close, h)));
		Assert.Equal(0, new FileInfo(Path.Combine(root, "a.txt")).Length);
	}

	[Fact]
	public void Sftp_SetStatStampsTheFilesAccessAndModificationTimes()
	{
		string file = Path.Combine(root, "t.txt");
		File.WriteAllText(file, "t");
		var sftp = new Sftp(UserTransport());
		// version 3 ATTRS: the times flag, then atime and mtime in Unix seconds
		Assert.Equal(0, Sftp.Status(sftp.Request(ProtocolMessage.SetStat, Sftp.Str("/t.txt"), Sftp.Int(8), Sftp.Int(1000000000), Sftp.Int(1500000000))));
		Assert.Equal(new DateTime(2017, 7, 14, 2, 40, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(file));
		Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), File.GetLastAccessTimeUtc(file));
	}

	[Fact]
	public void Sftp_StatReportsAReadOnlyFileWithoutOwnerWrite()
	{
		string file = Path.Combine(root, "r.txt");
		File.WriteAllText(file, "r");
		File.SetAttributes(file, FileAttributes.ReadOnly);
		var sftp = new Sftp(UserTransport());
		byte[] attrs = sftp.Request(ProtocolMessage.Stat, Sftp.Str("/r.txt"));
		Assert.Equal(105, attrs[0]);
		Assert.Equal(Sftp.Int(0x8100), attrs.Skip(13).Take(4)); // permissions after the flags and size: a regular file, owner read
	}

	// ---- shell and SCP, through TransferSession (the program's own ISshSession) ----

	private static ISshWriter Exec(Transport transport, Channel channel, string commandLine)
	{
		ISshWriter session = new TransferSession(transport, TransferDirection.Both);
		session.Attach(channel, commandLine);
		session.Start();
		return session;
	}

	// Command and option names are hidden texts; they are named here by the ids the program's own
	// command table (CommandSession) and option checks use.
	private static string Name(int id) { return StringLookup.GetString(id); }

	[Fact]
	public void Shell_MkdirCopyMoveListAndRemove()
	{
		File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
		File.WriteAllText(Path.Combine(root, "c.txt"), "c");
		var channel = new Channel();
		Exec(UserTransport(), channel, string.Join(";", new[] {
			Name(129376) + " d",           // mkdir
			Name(129379) + " a.txt d",     // cp
			Name(129382) + " a.txt b.txt", // mv
			Name(129389) + " d/*.txt",     // ls
			Name(129385) + " *.txt" }));   // rm, with a pattern right under the root
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.Equal(0, channel.ExitCode);
		Assert.Equal("abc", File.ReadAllText(Path.Combine(root, "d", "a.txt")));
		Assert.False(File.Exists(Path.Combine(root, "a.txt")));
		Assert.False(File.Exists(Path.Combine(root, "b.txt")));
		Assert.False(File.Exists(Path.Combine(root, "c.txt")));
		Assert.Contains("a.txt", channel.Text);
	}

	[Fact]
	public void Shell_FailingCommandSetsItsStatus()
	{
		var channel = new Channel();
		Exec(UserTransport(), channel, Name(129385) + " missing.txt");
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.Equal(1, channel.ExitCode);
	}

	[Fact]
	public void Shell_SemicolonRightAfterACommandNameStartsTheNextCommand()
	{
		File.WriteAllText(Path.Combine(root, "a.txt"), "a");
		var channel = new Channel();
		Exec(UserTransport(), channel, Name(116076) + ";" + Name(129385) + " a.txt"); // pwd;rm a.txt
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.False(File.Exists(Path.Combine(root, "a.txt")));
	}

	[Fact]
	public void Shell_RunsTheLastTypedLineOnceWithItsNonAsciiName()
	{
		var channel = new Channel();
		ISshWriter session = Exec(UserTransport(), channel, null);
		byte[] line = Encoding.UTF8.GetBytes(Name(129376) + " \u00e9t\u00e9"); // mkdir, with no newline before the input ends
		session.Write(line, 0, line.Length);
		session.CloseInput();
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.True(Directory.Exists(Path.Combine(root, "\u00e9t\u00e9")));
	}

	[Fact]
	public void Command_HandlerWritesStandardOutput_ClientGetsItAsData()
	{
		var transport = UserTransport();
		transport.Command = (args, console) => { console.GetStandardOutput().Write(new[] { (byte)'o', (byte)'k' }, 0, 2); return 0; };
		var channel = new Channel();
		Exec(transport, channel, "hello");
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.Equal(0, channel.ExitCode);
		Assert.Equal("ok", channel.Text);
	}

	[Fact]
	public void Command_HandlerWritesStandardError_ClientGetsItAsStderr()
	{
		var transport = UserTransport();
		transport.Command = (args, console) => { console.GetStandardError().Write(new[] { (byte)'e' }, 0, 1); return 0; };
		var channel = new Channel();
		Exec(transport, channel, "hello");
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.Equal(1, channel.ExtendedType); // SSH_EXTENDED_DATA_STDERR
		Assert.Equal("", channel.Text);
	}

	[Fact]
	public void Scp_UploadsAFileIntoTheUsersRoot()
	{
		var channel = new Channel();
		ISshWriter session = Exec(UserTransport(), channel, Name(116088) + " --" + Name(130601) + " /new.txt"); // a new file name as the target: its parent receives
		int read = 0;
		Assert.Equal(0, channel.Take(ref read, 1)[0]);
		byte[] header = Encoding.ASCII.GetBytes("C0644 5 u.txt\n");
		session.Write(header, 0, header.Length);
		Assert.Equal(0, channel.Take(ref read, 1)[0]);
		session.Write(new byte[] { (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o', 0 }, 0, 6);
		Assert.Equal(0, channel.Take(ref read, 1)[0]);
		session.CloseInput();
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.Equal(0, channel.ExitCode);
		Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "u.txt")));
	}

	[Fact]
	public void Scp_UploadCutShortByTheClient_EndsTheSession()
	{
		var channel = new Channel();
		ISshWriter session = Exec(UserTransport(), channel, Name(116088) + " --" + Name(130601) + " /");
		int read = 0;
		Assert.Equal(0, channel.Take(ref read, 1)[0]);
		byte[] header = Encoding.ASCII.GetBytes("C0644 5 u.txt\n");
		session.Write(header, 0, header.Length);
		Assert.Equal(0, channel.Take(ref read, 1)[0]);
		session.Write(new byte[] { (byte)'h', (byte)'e' }, 0, 2); // 2 of the 5 bytes, then the input ends
		session.CloseInput();
		Assert.True(channel.Closed.WaitOne(10000));
	}

	[Fact]
	public void Scp_DownloadsAFileFromTheUsersRoot()
	{
		File.WriteAllText(Path.Combine(root, "f.txt"), "data!");
		var channel = new Channel();
		ISshWriter session = Exec(UserTransport(), channel, Name(116088) + " --" + Name(130599) + " /f.txt");
		int read = 0;
		session.Write(new byte[] { 0 }, 0, 1);
		// The file header line is a hidden format (#129166); it is skipped up to its newline.
		while (channel.Take(ref read, 1)[0] != (byte)'\n') { }
		session.Write(new byte[] { 0 }, 0, 1);
		Assert.Equal(Encoding.ASCII.GetBytes("data!\0"), channel.Take(ref read, 6));
		session.Write(new byte[] { 0 }, 0, 1);
		session.CloseInput();
		Assert.True(channel.Closed.WaitOne(10000));
		Assert.Equal(0, channel.ExitCode);
	}

	[Fact]
	public void SubPathFileSystem_MoveOfTheRootWithATrailingSeparator_IsRefused()
	{
		var fs = new SubPathFileSystem(root, new LocalFileSystem());
		// the root's name (a hidden text, #24508) followed by a separator
		Assert.Equal(ErrorKind.AccessDenied, Assert.Throws<ErrorCodeException>(() => fs.MoveItem(Name(24508) + "/", "/x")).ErrorCode);
	}

	// ---- tunnel ----

	[Fact]
	public void Tunnel_CarriesDataToALoopbackPortAndBack()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		var echo = new Thread(() =>
		{
			using (var client = listener.AcceptTcpClient())
			{
				var s = client.GetStream();
				var buf = new byte[256];
				int n;
				while ((n = s.Read(buf, 0, buf.Length)) > 0) s.Write(buf, 0, n);
			}
		}) { IsBackground = true };
		echo.Start();
		try
		{
			ISshWriter writer = null;
			var connected = new ManualResetEvent(false);
			Assert.True(TcpConnector.TryConnect(new ServerHost(), null, null, 1, "127.0.0.1", port, w => { writer = w; connected.Set(); }));
			Assert.True(connected.WaitOne(10000));
			Assert.NotNull(writer);

			var channel = new Channel();
			writer.Attach(channel, null);
			writer.Start();
			byte[] ping = Encoding.ASCII.GetBytes("ping");
			writer.Write(ping, 0, ping.Length);
			int read = 0;
			Assert.Equal(ping, channel.Take(ref read, 4));
			writer.Close();
			Assert.True(channel.IsClosed);
		}
		finally
		{
			listener.Stop();
		}
	}

	// A channel that takes nothing (full window) until it is told to fail.
	private sealed class StalledStream : ISshStream
	{
		public volatile bool Fail;
		public bool IsClosed { get { return false; } }
		public int ChannelId { get { return 0; } }
		public string ClientVersion { get { return null; } }
		public int Write4(byte[] buffer, int offset, int count)
		{
			if (Fail)
				throw new IOException();
			return 0;
		}
		public int Write3(int channel, byte[] buffer, int offset, int count) { return Write4(buffer, offset, count); }
		public void AdjustWindow() { }
		public void Close(int? exitCode) { }
		public void SendEof() { }
	}

	private sealed class Sender : FrameProcessor
	{
		public Sender() : base("test") { }
		protected override bool ProcessPacket(BinaryBuffer q) { return true; }
		public void Send(byte[] data, Action<Exception> completed) { SendAsync(new ArraySegment<byte>(data), completed); }
	}

	[Fact]
	public void FrameProcessor_WriteFails_QueuedSendIsCompletedWithTheError()
	{
		var stream = new StalledStream();
		var sender = new Sender();
		((ISshWriter)sender).Attach(stream, null);
		Exception first = null, queued = null;
		var done = new ManualResetEvent(false);
		// The first send stays pending on the writer thread, so the second one is queued behind it.
		sender.Send(new byte[] { 1 }, e => first = e);
		sender.Send(new byte[] { 2 }, e => { queued = e; done.Set(); });
		stream.Fail = true;

		Assert.True(done.WaitOne(5000));
		Assert.IsType<IOException>(first);
		Assert.IsType<IOException>(queued);
	}

	// The token is cancelled while WaitAsync, past its own cancellation check, waits for the
	// semaphore's lock (held here through its private waiter list), so Register runs the callback
	// inline. The cancelled wait must not take the entry a later Release hands out.
	[Fact]
	public void AsyncSemaphore_CancelledBeforeRegistering_LaterReleaseIsKept()
	{
		var semaphore = new AsyncSemaphore(0, 1);
		object waiters = typeof(AsyncSemaphore).GetField("_waitingHandles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(semaphore);
		var cancel = new CancellationTokenSource();
		System.Threading.Tasks.Task wait = null;
		var waiter = new Thread(() => wait = semaphore.WaitAsync(cancel.Token));
		lock (waiters)
		{
			waiter.Start();
			while ((waiter.ThreadState & ThreadState.WaitSleepJoin) == 0)
				Thread.Sleep(1);
			cancel.Cancel();
		}
		Assert.True(waiter.Join(5000));
		Assert.True(wait.IsCanceled);
		semaphore.Release();
		Assert.Equal(1, semaphore.CurrentCount);
	}
}
