/*
 * Manages one SSH connection-layer channel over a shared session, from the open handshake to
 * close. The session feeds each channel packet to HandleIncoming, which tracks flow-control
 * windows, puts data into a circular buffer and queues stderr-style extended data as events, while
 * public methods send requests, data, EOF and close. Receive and Send block through the session's
 * wait helpers until a predicate here sees data, window space or a closed channel. Four locks
 * guard the outgoing packet flags, readers, and the local and remote windows, and the buffer's
 * capacity equals the initial local window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelSession : IDisposable
{
	/// <summary>
	/// 0x20000 is 131072 bytes.
	/// </summary>
	internal const int MaxPayloadChunk = 0x20000;

	SshSession2 session;

	uint localChannelId;

	uint remoteChannelId;

	internal Encoding Encoding { get { return encoding; } set { encoding = value; } }

	Encoding encoding;

	SshChannelType parentHost;

	/// <summary>
	/// Bytes the peer may still send us. Each data packet lowers it, and AdjustLocalWindow raises
	/// it back toward the buffer's free space.
	/// </summary>
	int localWindow;

	readonly int maxPacketSize;

	/// <summary>
	/// Bytes we may still send the peer. It is unsigned, so HandleIncoming checks adjustments for
	/// wraparound.
	/// </summary>
	uint remoteWindow;

	int remotePacketSize;

	/// <summary>
	/// True unless the session options include DisableFlowControl.
	/// </summary>
	bool flowControlEnabled;

	/// <summary>
	/// Set once a close is committed locally or triggered by the peer, while state becomes Closed
	/// only when the peer's close arrives. State reports Closed if either holds.
	/// </summary>
	bool closed;

	bool eofSent;

	internal SshSession2 Session { get { return session; } }

	internal uint LocalChannelId { get { return localChannelId; } }

	internal uint RemoteChannelId { get { return remoteChannelId; } }

	public SshChannelType ParentHost { get { return parentHost; } }

	internal int LocalWindow { get { return localWindow; } }

	internal int MaxPacketSize { get { return maxPacketSize; } }

	ChannelStatus state = ChannelStatus.Opening;

	public ChannelStatus State { get { return closed ? ChannelStatus.Closed : state; } }

	ChannelRequestInfo channelInfo;

	public ChannelRequestInfo ChannelInfo { get { return channelInfo; } }

	enum ChannelFlag
	{
		None = 0,

		Ready = 2
	}

	/// <summary>
	/// Guards closed and eofSent and serializes outgoing channel packets, so no data can follow an
	/// EOF or close.
	/// </summary>
	object sendLock = new object();

	object readLock = new object();

	object localWindowLock = new object();

	object remoteWindowLock = new object();

	/// <summary>
	/// Written by the receive path on a success or failure reply and polled by IsRequestCompleted.
	/// SendRequest resets it to Pending before each request.
	/// </summary>
	ChannelRequestResult requestResult;

	internal SshException CloseException { get { return closeException; } }

	SshException closeException;

	/// <summary>
	/// Once set, ReceiveInternal returns 0 at once without touching the buffer.
	/// </summary>
	bool endOfStream;

	CircularBuffer buffer;

	/// <summary>
	/// Merged writes extended data into the same buffer as normal data, and Events raises
	/// ExtendedDataReceived through eventQueue instead.
	/// </summary>
	ExtendedDataMode extendedDataMode;

	public ExtendedDataMode ExtendedDataMode { get { return extendedDataMode; } set { extendedDataMode = value; } }

	Queue<SshExtendedDataReceivedEventArgs> eventQueue = new Queue<SshExtendedDataReceivedEventArgs>();

	public event EventHandler<SshExtendedDataReceivedEventArgs> ExtendedDataReceived;

	int terminalWidth;

	int terminalHeight;

	public int TerminalWidth { get { return terminalWidth; } }

	public int TerminalHeight { get { return terminalHeight; } }

	internal ChannelSession(SshSession2 session, uint localChannelId, SshChannelType parentHost, int windowSize, int maxPacketSize, Encoding encoding)
	{
		this.session = session;
		this.localChannelId = localChannelId;
		this.parentHost = parentHost;
		localWindow = windowSize;
		this.maxPacketSize = maxPacketSize;
		// The buffer capacity equals the initial window, so the peer can never be allowed to send
		// more than the buffer can hold.
		buffer = new CircularBuffer(windowSize);
		this.encoding = encoding;
		flowControlEnabled = ((session.Options & SshOptions.DisableFlowControl) == 0);
	}

	/// <summary>
	/// Dispatches one channel packet by its first byte, which is the SSH message number. While
	/// opening, only the open reply is handled. After the channel is no longer open, only extended
	/// data and channel requests are accepted, and anything else ends the session with a protocol
	/// error.
	/// </summary>
	internal void HandleIncoming(byte[] data, int offset, int length)
	{
		switch (state)
		{
		case ChannelStatus.Opening:
			HandleOpenResponse(data, offset, length);
			return;
		case ChannelStatus.Open:
			break;
		default:
			if (data[offset] != 95 && data[offset] != 98)
			{
				throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { data[offset] }));
			}
			break;
		}

		switch (data[offset])
		{
			// Peer's EOF: marks the channel closed and answers with a close packet. If events are
			// enabled, it also queues a zero-length event with type 0.
			case 96:
				lock (sendLock)
				{
					if (!closed)
					{
						closed = true;
						SendEof();
						session.Send(new ChannelPacketHeader(SshPacketType.SSH_MSG_CHANNEL_CLOSE, remoteChannelId));
					}
				}
				if (ExtendedDataReceived != null)
				{
					if (extendedDataMode == ExtendedDataMode.Events)
					{
						QueueExtendedData(new SshExtendedDataReceivedEventArgs(0, new byte[0], 0, 0));
					}
				}
				break;
			// Peer's close: replies with our own close unless one was already sent, then marks the
			// channel fully closed and removes it from the session.
			case 97:
				lock (sendLock)
				{
					if (!closed)
					{
						closed = true;
						session.Send(new ChannelPacketHeader(SshPacketType.SSH_MSG_CHANNEL_CLOSE, remoteChannelId));
					}
					state = ChannelStatus.Closed;
					session.ReleaseChannel(this);
				}
				if ((ExtendedDataReceived != null) && (extendedDataMode == ExtendedDataMode.Events))
				{
					QueueExtendedData(new SshExtendedDataReceivedEventArgs(0, new byte[0], 0, 0));
				}
				break;
			case 98:
				HandleChannelRequest(data, offset, length);
				break;
			case 99:
				requestResult = ChannelRequestResult.Success;
				break;
			case 100:
				requestResult = ChannelRequestResult.Failure;
				break;
			// Window adjust. Example of the overflow check: remoteWindow 0xFFFFFFF0 plus 0x20
			// wraps to 0x10, which is below the old value, so the packet is rejected.
			case 93:
			{
				WindowAdjustMessage adjust = new WindowAdjustMessage(data, offset, length, encoding);
				uint newWindow;
				lock (remoteWindowLock)
				{
					uint oldWindow = remoteWindow;
					remoteWindow += adjust.BytesToAdd;
					if (remoteWindow < oldWindow)
					{
						throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(23605));
					}
					newWindow = remoteWindow;
				}
				session.LogFormat(LogLevel.Debug, StringLookup.GetString(23588), new object[] { newWindow - adjust.BytesToAdd, newWindow });
				break;
			}
			// Data (94) or extended data (95). The header is the type byte plus a 4-byte channel
			// id, extended data adds a 4-byte data type code, and a 4-byte length comes before the
			// payload.
			case 94:
			case 95:
			{
				bool extended = (data[offset] == 95);
				int headerLength = 5;
				int dataType;
				if (extended)
				{
					dataType = ByteArrayUtilities.ReadInt32BigEndian(data, offset + headerLength);
					headerLength += 4;
				}
				else
				{
					dataType = 0;
				}
				// Example: a 105-byte data packet has a 5-byte header and a 4-byte length, leaving
				// 96 bytes. A declared length of 100 is refused.
				int available = length - headerLength - 4;
				int dataLength = ByteArrayUtilities.ReadInt32BigEndian(data, offset + headerLength);
				if (dataLength < 0 || dataLength > available)
				{
					session.LogFormat(LogLevel.Error, StringLookup.GetString(21420), new object[] { available, dataLength });
					throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(23571));
				}
				lock (localWindowLock)
				{
					// Data beyond the granted window is cut to the window, so the buffer write can
					// never exceed free space.
					if (dataLength > localWindow)
					{
						dataLength = localWindow;
					}
					localWindow -= dataLength;
					// After a local close, incoming data still uses up window but is thrown away.
					if (closed)
					{
						return;
					}
					if (!extended || extendedDataMode == ExtendedDataMode.Merged)
					{
						buffer.Write(data, offset + headerLength + 4, dataLength);
					}
				}
				// Normal data never raises events. Extended data does so only in Events mode with
				// a subscriber, and it is handed over as the caller's array slice, without the
				// buffer.
				if ((!extended && extendedDataMode != ExtendedDataMode.Events) || (ExtendedDataReceived == null))
				{
					break;
				}
				QueueExtendedData(new SshExtendedDataReceivedEventArgs(dataType, data, offset + headerLength + 4, dataLength));
				break;
			}
			default:
				throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(23795), new object[] { data[offset] }));
		}
	}

	/// <summary>
	/// Only the call that makes the queue hold one item starts a thread-pool worker. Later calls
	/// just enqueue, because the running worker keeps its current item queued until the handler
	/// returns and then drains the rest in order.
	/// </summary>
	private void QueueExtendedData(SshExtendedDataReceivedEventArgs args)
	{
		lock (eventQueue)
		{
			eventQueue.Enqueue(args);
			if (eventQueue.Count > 1)
			{
				return;
			}
		}
		if (!ThreadPoolQueue.QueueWorkItem(delegate(object context)
		{
			EventHandler<SshExtendedDataReceivedEventArgs> handler = ExtendedDataReceived;
			if (handler == null)
				return;
			while (true)
			{
				lock (eventQueue)
				{
					if (eventQueue.Count == 0)
						return;
					// The event is read under the lock but the handler runs outside it, so a
					// slow handler never blocks incoming packets. It is removed only after the
					// handler finishes, so the queue stays non-empty while this worker runs.
					args = eventQueue.Peek();
				}
				try
				{
					handler(this, args);
				}
				catch (Exception ex)
				{
					// Handler exceptions are logged and swallowed, so one failing subscriber does
					// not stop delivery of later events.
					session.LogFormat(LogLevel.Error, StringLookup.GetString(24355), new object[] { ex });
				}
				lock (eventQueue)
				{
					eventQueue.Dequeue();
					if (eventQueue.Count == 0)
						return;
				}
			}
		}))
		{
			// Thrown when the work item cannot be queued, and the event just enqueued stays in the
			// queue.
			throw new InvalidOperationException(StringLookup.GetString(23707));
		}
	}

	/// <summary>
	/// Two request types fill a ChannelRequestInfo that is created on first use. Any other request
	/// gets a channel failure reply unless the channel is closed.
	/// </summary>
	private void HandleChannelRequest(byte[] data, int offset, int length)
	{
		ChannelRequestMessage request = new ChannelRequestMessage(data, offset, length, encoding);
		string requestType = request.RequestType;
		if (requestType == StringLookup.GetString(21191) || requestType == StringLookup.GetString(21243))
		{
			if (channelInfo == null)
			{
				channelInfo = new ChannelRequestInfo();
			}
			request.DispatchTo(channelInfo);
			return;
		}
		if (!closed)
		{
			SendIfOpen(new ChannelPacketHeader(SshPacketType.SSH_MSG_CHANNEL_FAILURE, remoteChannelId));
		}
	}

	/// <summary>
	/// Reason codes 1 to 4 each map to their own text, and any other code gets the default text.
	/// </summary>
	private static string GetReasonText(uint code)
	{
		switch (code)
		{
			case 1:
				return StringLookup.GetString(23739);
			case 2:
				return StringLookup.GetString(23903);
			case 3:
				return StringLookup.GetString(23888);
			case 4:
				return StringLookup.GetString(23931);
			default:
				return StringLookup.GetString(23913);
		}
	}

	/// <summary>
	/// Server side of the open: it takes the peer's channel id and window, caps the packet size at
	/// ours, and answers with our window. Example: ours 32768 and the peer's 131072 give 32768.
	/// </summary>
	internal ChannelOpenConfirmationMessage AcceptOpen(ChannelOpenRequestMessage request)
	{
		this.remoteChannelId = request.SenderChannel;
		this.remoteWindow = request.InitialWindowSize;
		this.remotePacketSize = (int)Math.Min((uint)this.maxPacketSize, request.MaximumPacketSize);
		state = ChannelStatus.Open;
		return new ChannelOpenConfirmationMessage(this.remoteChannelId, this.localChannelId, (uint)this.localWindow, (uint)this.remotePacketSize);
	}

	/// <summary>
	/// Sends EOF at most once and never after close. Monitor locks are reentrant, so callers
	/// already holding sendLock can call it.
	/// </summary>
	internal void SendEof()
	{
		lock (sendLock)
		{
			if (eofSent || closed)
			{
				return;
			}
			eofSent = true;
			session.Send(new ChannelPacketHeader(SshPacketType.SSH_MSG_CHANNEL_EOF, this.remoteChannelId));
		}
	}

	/// <summary>
	/// Client side of the open. On failure it stores the error in CloseException instead of
	/// throwing.
	/// </summary>
	private void HandleOpenResponse(byte[] data, int offset, int length)
	{
		switch (data[offset])
		{
		case 91:
		{
			ChannelOpenConfirmationMessage confirmation = new ChannelOpenConfirmationMessage(data, offset, length, this.encoding);
			this.remoteChannelId = confirmation.SenderChannel;
			this.remoteWindow = confirmation.InitialWindowSize;
			this.remotePacketSize = Math.Min(this.maxPacketSize, confirmation.MaximumPacketSize);
			state = ChannelStatus.Open;
			break;
		}
		case 92:
		{
			ChannelOpenFailureMessage failure = new ChannelOpenFailureMessage(data, offset, length, this.encoding);
			session.ReleaseChannel(this);
			this.state = ChannelStatus.Closed;
			string reason = GetReasonText(failure.ReasonCode);
			string description = failure.Description;
			if (description.Length > 0)
			{
				// Normalizes the peer's text for the message. For example, "no such host." becomes
				// "No such host".
				description = description[0].ToString().ToUpper(CultureInfo.InvariantCulture) + description.Substring(1);
				description = description.TrimEnd('.');
			}
			closeException = new SshException(SshExceptionStatus.ProtocolError, StringUtilities.Format(StringLookup.GetString(23834), new object[] { reason, description }));
			break;
		}
		default:
			session.ReleaseChannel(this);
			this.state = ChannelStatus.Closed;
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(23795), new object[] { data[offset] }));
		}
	}

	/// <summary>
	/// Wait predicate: the wait ends once data is buffered (count &gt; 0) or the channel is closed
	/// (count -1).
	/// </summary>
	private bool HasBufferedData(out int count, object context)
	{
		if (closed || (state == ChannelStatus.Closed))
		{
			count = -1;
		}
		else
		{
			count = buffer.Count;
		}
		return count != 0;
	}

	internal int WaitForReceivedData(int timeout)
	{
		try
		{
			return session.WaitForResultCore<int, object>(new SshSession2.WaitPredicate<int, object>(HasBufferedData), timeout, SshSession2.WaitOptions.Receive, null, 0, -1);
		}
		finally
		{
			// If the whole session died during the wait, the channel is marked closed too, so
			// later calls fail fast.
			if (session.State == SshSessionState.Closed)
			{
				state = ChannelStatus.Closed;
			}
		}
	}

	private T0 Wait<T0, T1>(SshSession2.WaitPredicate<T0, T1> predicate, T1 context)
	{
		try
		{
			return session.WaitForResult(predicate, context);
		}
		finally
		{
			if (session.State == SshSessionState.Closed)
			{
				state = ChannelStatus.Closed;
			}
		}
	}

	/// <summary>
	/// Throws instead of sending once the channel is closed. Holding sendLock keeps the check and
	/// the send atomic with Close.
	/// </summary>
	private void SendIfOpen(SerializableBase message)
	{
		lock (sendLock)
		{
			if (closed)
			{
				throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(23867));
			}
			session.Send(message);
		}
	}

	/// <summary>
	/// Done when a reply has arrived or the channel has closed. On close the result is still
	/// Pending.
	/// </summary>
	private bool IsRequestCompleted(out ChannelRequestResult result, object context)
	{
		result = this.requestResult;
		if (result == ChannelRequestResult.Pending)
		{
			if (state == ChannelStatus.Closed)
			{
				return true;
			}
			return closed;
		}
		return true;
	}

	private void SendRequest(ChannelRequestMessage request)
	{
		try
		{
			// Reset before sending, so a reply left over from an earlier request cannot satisfy
			// this wait.
			requestResult = ChannelRequestResult.Pending;
			SendIfOpen(request);
			ChannelRequestResult result = Wait<ChannelRequestResult, object>(IsRequestCompleted, null);
			switch (result)
			{
			// Still Pending means the wait ended with no reply, for example after the channel
			// closed.
			case ChannelRequestResult.Pending:
				throw new SshException(SshExceptionStatus.Timeout, StringLookup.GetString(24030));
			case ChannelRequestResult.Success:
				return;
			default:
				throw new SshException(SshExceptionStatus.ProtocolError, StringUtilities.Format(StringLookup.GetString(23965), new object[] { request.RequestType }));
			}
		}
		catch (Exception ex)
		{
			session.LogException(ex);
			throw;
		}
	}

	public void RequestPseudoTerminal(string terminal, int width, int height)
	{
		session.LogFormat(LogLevel.Debug, StringLookup.GetString(23999), new object[] { terminal, width, height });
		// The pixel size is derived as 8x16 per cell, so 80x25 becomes 640x400. The stored size
		// changes only after the peer accepts, because SendRequest throws otherwise.
		SendRequest(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24148), true, TextEncodings.AsciiEncoding, new object[] { terminal, (uint)width, (uint)height, (uint)(width * 8), (uint)(height * 16), "" }));
		terminalWidth = width;
		terminalHeight = height;
	}

	public void SetEnvironmentVariable(string name, string value)
	{
		session.LogFormat(LogLevel.Debug, StringLookup.GetString(24140), new object[] { name });
		SendRequest(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24168), true, TextEncodings.AsciiEncoding, new object[] { name, value }));
	}

	public void RequestDefaultPseudoTerminal()
	{
		RequestPseudoTerminal(StringLookup.GetString(24164), 80, 25);
	}

	/// <summary>
	/// Sent without asking for a reply, so it does not wait. The stored size is updated as soon as
	/// the packet goes out.
	/// </summary>
	public void ResizeTerminal(int width, int height)
	{
		try
		{
			session.LogFormat(LogLevel.Debug, StringLookup.GetString(24094), new object[] { width, height });
			SendIfOpen(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24127), false, TextEncodings.AsciiEncoding, new object[] { (uint)width, (uint)height, (uint)(width * 8), (uint)(height * 16) }));
			terminalWidth = width;
			terminalHeight = height;
		}
		catch (Exception ex)
		{
			session.LogException(ex);
			throw;
		}
	}

	public void SendEofIfOpen()
	{
		try
		{
			// Checks eofSent and closed under the lock, so the debug line is logged only when an
			// EOF will really be sent.
			lock (sendLock)
			{
				if (eofSent || closed)
				{
					return;
				}
				session.LogMessage(LogLevel.Debug, StringLookup.GetString(24113));
				SendEof();
			}
		}
		catch (Exception ex)
		{
			session.LogException(ex);
			throw;
		}
	}

	public void SendKeepAlive(int status)
	{
		try
		{
			session.LogFormat(LogLevel.Debug, StringLookup.GetString(24100), new object[] { status });
			SendIfOpen(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24266), false, TextEncodings.AsciiEncoding, new object[] { (uint)status }));
		}
		catch (Exception ex)
		{
			session.LogException(ex);
			throw;
		}
	}

	public void RequestShell()
	{
		session.LogMessage(LogLevel.Debug, StringLookup.GetString(24260));
		SendRequest(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24306), true, TextEncodings.AsciiEncoding, new object[0]));
	}

	/// <summary>
	/// Despite its name, it sends the text as an exec request using the session's encoding.
	/// </summary>
	public void WriteText(string command)
	{
		RequestExec(command, this.session.Encoding);
	}

	internal void RequestExec(string command, Encoding commandEncoding)
	{
		session.LogFormat(LogLevel.Debug, StringLookup.GetString(24300), new object[] { command });
		SendRequest(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24211), true, commandEncoding, new object[] { command }));
	}

	public void RequestSubsystem(string name)
	{
		session.LogFormat(LogLevel.Debug, StringLookup.GetString(24206), new object[] { name });
		SendRequest(new ChannelRequestMessage(this.remoteChannelId, StringLookup.GetString(24242), true, TextEncodings.AsciiEncoding, new object[] { name }));
	}

	/// <summary>
	/// Idempotent local close. It sets endOfStream so readers stop, and it marks EOF as sent so
	/// later Send calls fail. EOF and close packets go out only if the channel was not already
	/// closed. Errors are logged at Info level and not rethrown.
	/// </summary>
	public void Close()
	{
		try
		{
			bool eofAlreadySent;
			bool wasClosed;
			lock (sendLock)
			{
				if (state == ChannelStatus.Closed)
				{
					return;
				}
				eofAlreadySent = eofSent;
				wasClosed = closed;
				endOfStream = true;
				eofSent = true;
				// The extra window of 16777216 bytes is sent before closed is set, because
				// SendIfOpen refuses once closed is true.
				if (session.HasLegacyMarker())
				{
					int adjustment = 16777216;
					lock (localWindowLock)
					{
						localWindow += adjustment;
					}
					SendIfOpen(new WindowAdjustMessage(this.remoteChannelId, (uint)adjustment));
				}
				closed = true;
			}
			if (wasClosed)
			{
				return;
			}
			if (!eofAlreadySent)
			{
				session.Send(new ChannelPacketHeader(SshPacketType.SSH_MSG_CHANNEL_EOF, this.remoteChannelId));
			}
			session.Send(new ChannelPacketHeader(SshPacketType.SSH_MSG_CHANNEL_CLOSE, this.remoteChannelId));
		}
		catch (Exception ex)
		{
			session.LogExceptionAt(LogLevel.Info, ex);
		}
	}

	private bool IsChannelClosed(out object result, object context)
	{
		result = null;
		return state == ChannelStatus.Closed;
	}

	public void CloseAndWait()
	{
		Close();
		// Waits for the peer's close reply, for the larger of session.Timeout and 10000.
		session.WaitForResultCore<object, object>(new SshSession2.WaitPredicate<object, object>(IsChannelClosed), Math.Max(session.Timeout, 10000), SshSession2.WaitOptions.Close, null, null, null);
	}

	public ISocket CreateStream()
	{
		return new ChannelStreamAdapter(this);
	}

	public int BufferedLength { get { return buffer.Count; } }

	/// <summary>
	/// Returns the buffered count, waiting if needed. A negative result, meaning closed, is
	/// reported as 0.
	/// </summary>
	public int ReadByte()
	{
		int result = WaitForBufferedData(0, ConnectFlags.None);
		if (result >= 0)
		{
			return result;
		}
		return 0;
	}

	private int WaitForBufferedData(int timeout, ConnectFlags flags)
	{
		try
		{
			int count = this.buffer.Count;
			if (count > 0)
			{
				return count;
			}
			// The timeout is divided by 1000 before being passed to WaitForReceivedData.
			return this.WaitForReceivedData(timeout / 1000);
		}
		catch (Exception ex)
		{
			this.session.LogException(ex);
			throw;
		}
	}

	public bool WaitToRead(int timeout, ConnectFlags flags)
	{
		int count = WaitForBufferedData(timeout, flags);
		return count != 0;
	}

	/// <summary>
	/// The caller must hold localWindowLock. True only when both the remaining window and the
	/// buffered bytes are below a quarter of capacity. Example: capacity 65536 gives a threshold of
	/// 16384, so a window of 10000 with 5000 bytes buffered qualifies.
	/// </summary>
	private bool ShouldAdjustWindow()
	{
		int threshold = buffer.Capacity / 4;
		if (localWindow < threshold)
		{
			return buffer.Count < threshold;
		}
		return false;
	}

	private void AdjustLocalWindow()
	{
		int newWindow = 0;
		int adjustment = 0;
		lock (localWindowLock)
		{
			if (ShouldAdjustWindow())
			{
				// Grows the window back to the buffer's free space. With 60536 bytes free and a
				// window of 10000, the adjustment is 50536 and the new window is 60536.
				adjustment = buffer.FreeSpace - localWindow;
				localWindow += adjustment;
				newWindow = localWindow;
			}
		}
		if (adjustment > 0)
		{
			session.LogFormat(LogLevel.Debug, StringLookup.GetString(24232), new object[] { newWindow - adjustment, newWindow });
			lock (sendLock)
			{
				if (closed)
				{
					return;
				}
				SendIfOpen(new WindowAdjustMessage(this.remoteChannelId, (uint)adjustment));
			}
		}
	}

	/// <summary>
	/// Wakes a blocked reader on close, when the window should be reopened, or when data has
	/// arrived.
	/// </summary>
	private bool HasReadableData(out object result, object context)
	{
		result = null;
		if (closed || (state == ChannelStatus.Closed))
		{
			return true;
		}
		lock (localWindowLock)
		{
			if (ShouldAdjustWindow())
			{
				return true;
			}
		}
		if (buffer.Count != 0)
		{
			return true;
		}
		return false;
	}

	public int Receive(byte[] data, int offset, int count)
	{
		try
		{
			return ReceiveInternal(data, offset, count);
		}
		catch (Exception ex)
		{
			session.LogException(ex);
			throw;
		}
	}

	internal int ReceiveInternal(byte[] data, int offset, int count)
	{
		// Reading before the open completes is refused. A closed channel may still be drained.
		switch (state)
		{
		case ChannelStatus.Open:
		case ChannelStatus.Closed:
			break;
		default:
			throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(24440));
		}
		if (count == 0)
		{
			return 0;
		}
		if (endOfStream)
		{
			return 0;
		}
		lock (readLock)
		{
			// ReceiveInternal reads buffered incoming data into the caller's array. It waits only
			// when nothing was available, and returns 0 with endOfStream set once the channel is
			// closed and drained.
			int read = buffer.Read(data, offset, count);
			offset += read;
			count -= read;
			if (read == 0)
			{
				Wait<object, object>(HasReadableData, null);
				int more = buffer.Read(data, offset, count);
				if (more == 0 && state == ChannelStatus.Closed)
				{
					endOfStream = true;
				}
				read += more;
			}
			// Runs after every read so that space freed by the reader is granted back to the peer.
			AdjustLocalWindow();
			return read;
		}
	}

	/// <summary>
	/// Returns true when the channel is closed, so a waiting sender wakes and then fails on the
	/// closed check in SendInternal.
	/// </summary>
	private bool HasRemoteWindow(out object result, int required)
	{
		result = null;
		if (!closed)
		{
			if (state != ChannelStatus.Closed)
			{
				lock (remoteWindowLock)
				{
					if ((long)remoteWindow < required)
					{
						return false;
					}
				}
			}
			return true;
		}
		return true;
	}

	public int Send(byte[] data, int offset, int count)
	{
		try
		{
			return SendInternal(data, offset, count);
		}
		catch (Exception ex)
		{
			session.LogException(ex);
			throw;
		}
	}

	/// <summary>
	/// SendInternal sends the caller's bytes as channel data. It splits them into chunks no larger
	/// than the packet size and the peer's current window, and blocks while the window is zero.
	/// </summary>
	internal int SendInternal(byte[] data, int offset, int count)
	{
		switch (state)
		{
		case ChannelStatus.Open:
		{
			// A zero-byte send returns 0 when logging is enabled and otherwise throws.
			if (count == 0)
			{
				if (session.IsLoggingEnabled)
				{
					return 0;
				}
				throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(23867));
			}
			int total = count;
			while (count > 0)
			{
				uint window;
				lock (remoteWindowLock)
				{
					window = remoteWindow;
				}
				if (window == 0)
				{
					session.LogMessage(LogLevel.Debug, StringLookup.GetString(24346));
					Wait<object, int>(HasRemoteWindow, 1);
					lock (remoteWindowLock)
					{
						window = remoteWindow;
					}
				}
				// Example: 100000 bytes with a packet size of 32768 and a window of 50000 go out
				// as 32768, then 17232. The loop then waits for a window adjust.
				int chunk = Math.Min(count, remotePacketSize);
				chunk = (int)Math.Min((uint)chunk, window);
				try
				{
					lock (sendLock)
					{
						// The window read after a wait can still be 0 if the channel closed, and
						// this check then throws before a zero-length packet is sent.
						if (closed || eofSent)
						{
							throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(23867));
						}
						session.Send(new ChannelDataMessage(this.remoteChannelId, data, offset, chunk));
					}
				}
				catch (SshException)
				{
					if (session.State == SshSessionState.Closed)
					{
						state = ChannelStatus.Closed;
					}
					throw;
				}
				// The window is lowered only after a successful send, so a failed send costs no
				// window.
				lock (remoteWindowLock)
				{
					remoteWindow -= (uint)chunk;
				}
				offset += chunk;
				count -= chunk;
			}
			return total;
		}
		case ChannelStatus.Closed:
			throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(23867));
		default:
			throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(24440));
		}
	}

	public override string ToString()
	{
		// The text form is just the local channel id.
		return localChannelId.ToString();
	}

	/// <summary>
	/// Disposing only closes the channel and does not wait for the peer's close reply.
	/// </summary>
	public void Dispose()
	{
		Close();
		GC.SuppressFinalize(this);
	}
}
