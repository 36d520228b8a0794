/*
 * Moves SSH bytes between a Socket and an attached ISshStream. Outgoing data is sent synchronously
 * in Write, while incoming data arrives through a chain of asynchronous receives that each feed
 * the stream before the next is posted. Attach must run once before Start, because it supplies
 * both the stream and the 64 KB receive buffer. Both directions share the volatile closed flag.
 * Close sets it once, shuts the socket and the stream, and raises Failed with the cause, or with
 * null for an ordinary close.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Rebex;

internal class SocketTransport : ISshWriter
{
	private readonly int id;

	private readonly ILogWriter logWriter;

	private readonly object syncRoot;

	private readonly Socket socket;

	private ISshStream stream;

	private byte[] buffer;

	private volatile bool closed;

	public event EventHandler<ValueEventArgs<Exception>> Failed;

	public SocketTransport(Socket socket, int id, ILogWriter logWriter)
	{
		this.id = id;
		syncRoot = new object();
		this.socket = socket;
		this.logWriter = logWriter;
	}

	private void Log(LogLevel level, string format, params object[] args)
	{
		ILogWriter writer = logWriter;
		// The message is formatted only when a writer exists and its level is at or below the
		// requested one.
		if (writer != null && logWriter.Level <= level)
		{
			logWriter.Write(level, typeof(NullLoader), id, StringLookup.GetString(122248), StringUtilities.FormatOptional(format, args));
		}
	}

	int ISshWriter.MaxPacketSize
	{
		get
		{
			return 65536;
		}
	}

	string ISshWriter.TransportName
	{
		get
		{
			return StringLookup.GetString(21212);
		}
	}

	void ISshWriter.CloseInput()
	{
		try
		{
			// Shuts down only the sending direction, so the peer sees end of data while receives
			// can still continue.
			socket.Shutdown(SocketShutdown.Send);
			Log(LogLevel.Debug, StringLookup.GetString(122241));
		}
		catch (Exception ex)
		{
			Close(ex);
		}
	}

	void ISshWriter.Attach(ISshStream target, string name)
	{
		if (stream != null)
		{
			throw new InvalidOperationException(StringLookup.GetString(122276));
		}
		stream = target;
		buffer = new byte[65536];
		Log(LogLevel.Debug, StringLookup.GetString(122447));
	}

	void ISshWriter.Write(byte[] data, int offset, int count)
	{
		if (closed)
		{
			return;
		}
		if (!socket.Connected)
		{
			Close(null);
			return;
		}
		if (count > 0)
		{
			Log(LogLevel.Debug, StringLookup.GetString(122491), count);
		}
		try
		{
			// Socket.Send may accept fewer bytes than asked. For example, 10000 bytes sent as 6000
			// and then 4000 takes two passes.
			while (count > 0)
			{
				if (closed)
				{
					return;
				}
				int sent = socket.Send(data, offset, count, SocketFlags.None);
				offset += sent;
				count -= sent;
				Log(LogLevel.Verbose, StringLookup.GetString(122427), sent);
			}
		}
		catch (Exception ex)
		{
			Close(ex);
		}
	}

	void ISshWriter.SetTerminal(string name, int first, int second)
	{
	}

	void ISshWriter.Close()
	{
		Close(null);
	}

	public void Close(Exception error)
	{
		// The lock lets only the first of concurrent Close calls do the teardown and raise Failed.
		// Later calls return at once.
		lock (syncRoot)
		{
			if (closed)
			{
				return;
			}
			closed = true;
		}
		try
		{
			socket.Close();
		}
		catch
		{
		}
		try
		{
			stream.Close(null);
		}
		catch (Exception ex)
		{
			Log(LogLevel.Error, StringLookup.GetString(122622), ex);
		}
		// A disposed-socket error reaches Failed as null, the same as an ordinary close.
		if (error is ObjectDisposedException)
		{
			error = null;
		}
		EventHandler<ValueEventArgs<Exception>> eventHandler = Failed;
		if (eventHandler != null)
		{
			eventHandler(this, new ValueEventArgs<Exception>(error));
		}
		Log(LogLevel.Debug, StringLookup.GetString(122526));
	}

	void ISshWriter.Start()
	{
		if (stream == null)
		{
			throw new InvalidOperationException(StringLookup.GetString(122504));
		}
		Log(LogLevel.Debug, StringLookup.GetString(122551));
		StartReceive();
	}

	private void StartReceive()
	{
		if (closed)
		{
			return;
		}
		if (!socket.Connected)
		{
			Close(null);
			return;
		}
		try
		{
			socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnReceived, null);
		}
		catch (Exception ex)
		{
			Close(ex);
		}
	}

	private void OnReceived(IAsyncResult result)
	{
		int received;
		try
		{
			received = socket.EndReceive(result);
		}
		catch (Exception ex)
		{
			Close(ex);
			return;
		}
		// Zero bytes from EndReceive means the peer closed its side of the connection.
		if (received == 0)
		{
			Close(null);
			return;
		}
		Log(LogLevel.Debug, StringLookup.GetString(122534), received);
		try
		{
			bool waiting = false;
			int tickCount = 0;
			int offset = 0;
			while (received > 0)
			{
				if (closed)
				{
					return;
				}
				int written = stream.Write4(buffer, offset, received);
				offset += written;
				received -= written;
				// The stream accepted nothing, so the loop retries every 1 ms and throws once
				// 180000 ms have passed. The clock starts at the first stall in this callback and
				// is not restarted by later progress.
				if (written == 0)
				{
					if (waiting)
					{
						if (Environment.TickCount - tickCount > 180000)
						{
							throw new ProtocolException2(StringLookup.GetString(122726));
						}
					}
					else
					{
						tickCount = Environment.TickCount;
						waiting = true;
					}
					Thread.Sleep(1);
				}
				else
				{
					Log(LogLevel.Verbose, StringLookup.GetString(122632), written);
				}
			}
		}
		catch (Exception ex2)
		{
			Close(ex2);
			return;
		}
		// The next receive is posted only after the whole chunk is consumed. This keeps one
		// receive outstanding, so the shared buffer is not overwritten while in use.
		StartReceive();
	}
}
