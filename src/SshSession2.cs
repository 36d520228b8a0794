/*
 * Implements the client side of an SSH connection over one socket: identification exchange, key
 * exchange and rekeying, user authentication, channel opening and remote port forwarding. Callers
 * connect and authenticate on their own threads. A watchdog thread repeatedly calls IsAlive, which
 * reads, decrypts and dispatches incoming packets. Transport and authentication payloads are
 * parked in queues, and channel messages go straight to their ChannelSession; callers block in
 * WaitForResultCore on pooled events that the packet thread sets after each dispatched packet.
 * Outgoing packets pass through SendPacket, which lets one thread write at a time and holds
 * ordinary traffic while keys are renegotiated. The expected order is Connect (or Negotiate on a
 * pre-connected socket), then a Login method, then channel or forwarding calls.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Principal;
using System.Threading;

using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;
/// <summary>
/// Implements IConnectionProbe so the ConnectionWatchdog created in StartWatchdog can reach the
/// socket through Peer and process traffic by calling IsAlive.
/// </summary>
internal class SshSession2 : LoggingObject, IConnectionProbe, IDisposable {
    /// <summary>
    /// Hands out sockets that tunnel through this session: each CreateSocket call wraps the owning
    /// session in a new ChannelStreamAdapter, so code that expects an ISocket can run over the SSH
    /// connection.
    /// </summary>
    private class SocketFactory : ISocketFactory {
        private readonly SshSession2 owner;

        public SocketFactory(SshSession2 session) {
            owner = session;
        }

        public ISocket CreateSocket() {
            return new ChannelStreamAdapter(owner);
        }

        public override string ToString() {
            return StringLookup.GetString(28296);
        }
    }

    public const int DefaultPort = 22;

    internal const string SessionTypeName = "SshSession";

    private const int InitialReceiveBufferSize = 36864;

    private const int MaxReceiveBufferSize = 1048576;

    private const int InitialSendBufferSize = 36864;

    /// <summary>
    /// Status given to protocol errors raised for a global request reply with nothing pending and
    /// for a forwarding port that is already registered.
    /// </summary>
    private const SshExceptionStatus ProtocolErrorStatus = (SshExceptionStatus)4;

    /// <summary>
    /// Milliseconds used for blocking waits and as the timeout of a socket created in Connect;
    /// int.MaxValue stands for waiting without limit, as the Timeout property shows.
    /// </summary>
    private int timeout = 60000;

    private ISocket socket;

    private Encoding encoding = Encoding.UTF8;

    /// <summary>
    /// Host name from the first ConnectTo call; Authenticate uses it as the GSSAPI target when the
    /// credentials name none.
    /// </summary>
    private string serverHostName;

    /// <summary>
    /// ExchangeVersions replaces this with a read-only copy, after which the Algorithms setter
    /// refuses changes.
    /// </summary>
    private SshSettings settings = new SshSettings();

    private SshCipher cipher = SshCipher.None;

    private SshPublicKey serverKey;

    /// <summary>
    /// Exchange hash of the first key exchange. It stays the same for the whole session, is reused
    /// by every rekey, and is signed into public-key and GSSAPI authentication data.
    /// </summary>
    private byte[] sessionId;

    /// <summary>
    /// Guards every read or replacement of receiveCipher, so the packet thread never decrypts with
    /// a cipher that NegotiateKeys is swapping out.
    /// </summary>
    private readonly object receiveCipherLock = new object();

    /// <summary>
    /// Reset when the server's NEWKEYS arrives and set once NegotiateKeys installs the new receive
    /// cipher; ProcessNextPacket waits on it while receiveCipher is null. It starts signalled
    /// because the initial null cipher is usable at once.
    /// </summary>
    private readonly ManualResetEvent receiveCipherReady = new ManualResetEvent(true);

    /// <summary>
    /// Null only between the server's NEWKEYS and the installation of the new cipher, which marks
    /// that the following packets cannot be decrypted yet.
    /// </summary>
    private PacketCipher receiveCipher = new NullPacketCipher();

    /// <summary>
    /// Encrypts outgoing packets in SendPacket; NegotiateKeys replaces it right after sending
    /// NEWKEYS so that message still goes out under the old keys.
    /// </summary>
    private PacketCipher sendCipher = new NullPacketCipher();

    private SshOptions options;

    /// <summary>
    /// Encrypted output buffer; SendPacket grows it so it is at least 8192 bytes longer than the
    /// plain packet.
    /// </summary>
    private byte[] sendBuffer = new byte[36864];

    /// <summary>
    /// Count of valid bytes at the start of receiveBuffer. ReceivePacket shifts unread bytes to the
    /// front after each packet, so the next packet begins at index 0.
    /// </summary>
    private int receivedLength;

    private byte[] receiveBuffer = new byte[36864];

    /// <summary>
    /// Reused serialisation buffer for SendPacket, touched by the thread that currently holds the
    /// sending flag.
    /// </summary>
    private readonly EncodedMemoryStream packetStream = new EncodedMemoryStream(Encoding.UTF8);

    private ConnectionWatchdog watchdog;

    /// <summary>
    /// Managed thread id of the thread inside IsAlive, or null; WaitForResultCore uses it to refuse
    /// blocking the thread that must deliver the packets it would wait for.
    /// </summary>
    private int? watchdogThreadId;

    /// <summary>
    /// Open channels keyed by their uint local channel id.
    /// </summary>
    private readonly Hashtable channels = new Hashtable();

    /// <summary>
    /// Most recently released channel; DispatchPacket uses it to drop some late messages that
    /// arrive after that channel was removed.
    /// </summary>
    private ChannelSession lastClosedChannel;

    private SshSessionState connectionState;

    private string closeReason;

    /// <summary>
    /// Set when a received packet could not be framed or decrypted; from then on ReceivePacket and
    /// CheckConnection throw instead of reporting a clean close.
    /// </summary>
    private bool aborted;

    private bool authenticated;

    private readonly object syncRoot = new object();

    /// <summary>
    /// True while one thread is writing packets; other senders put their packets in sendQueue and
    /// wait for that writer to mark them as sent.
    /// </summary>
    private bool sending;

    /// <summary>
    /// Set for the duration of an authentication attempt; DispatchPacket accepts
    /// authentication-range packets only while it is true and treats them as a protocol error
    /// otherwise.
    /// </summary>
    private bool authenticating;

    /// <summary>
    /// Whether the server has accepted the user-authentication service request, so the request is
    /// sent at most once per session.
    /// </summary>
    private bool serviceAccepted;

    /// <summary>
    /// Packets waiting for the thread that holds the sending flag; each is written in order and
    /// then marked through IsMarked.
    /// </summary>
    private readonly Queue sendQueue = new Queue();

    /// <summary>
    /// Copies of authentication payloads (types 51 to 79) for
    /// ReadPacket(PacketQueue.Authentication).
    /// </summary>
    private readonly Queue authQueue = new Queue();

    /// <summary>
    /// Copies of transport payloads that callers read, such as service accept, KEXINIT, NEWKEYS and
    /// key-exchange method messages.
    /// </summary>
    private readonly Queue transportQueue = new Queue();

    /// <summary>
    /// Last write failure; queued senders spinning in SendPacket throw when they see it.
    /// </summary>
    private Exception sendException;

    /// <summary>
    /// Failure recorded by the packet thread, a rekey worker or a forwarding handler;
    /// CheckConnection rethrows it to each waiting caller.
    /// </summary>
    private Exception receiveException;

    /// <summary>
    /// Our identification line without CR LF; fed together with serverVersionBytes into the
    /// key-exchange hash.
    /// </summary>
    private byte[] clientVersion;

    private byte[] serverVersionBytes;

    /// <summary>
    /// Pending global requests in the order they were sent. Replies carry no identifier, so
    /// DispatchPacket pairs each reply with the oldest entry.
    /// </summary>
    private readonly Queue globalRequests = new Queue();

    /// <summary>
    /// Registered remote forwardings keyed by the port the server listens on.
    /// </summary>
    private readonly Dictionary<int, SshForwardingHandle> forwardings = new Dictionary<int, SshForwardingHandle>();

    /// <summary>
    /// Serialises packet processing between StartWatchdog, which drains buffered bytes, and the
    /// watchdog thread running ProcessNextPacket.
    /// </summary>
    private object processLock = new object();

    /// <summary>
    /// Events of callers blocked in WaitForResultCore. The lock on this list also covers predicate
    /// checks and packet dispatch, so a packet cannot be handled between a failed check and a
    /// waiter registering.
    /// </summary>
    private List<ManualResetEvent> waiters = new List<ManualResetEvent>();

    /// <summary>
    /// Pool of reset events reused by WaitForResultCore instead of allocating one for each wait.
    /// </summary>
    private List<ManualResetEvent> freeWaitHandles = new List<ManualResetEvent>();

    private string serverVersion;

    /// <summary>
    /// Set when the server identification contains a given marker; it lets DispatchPacket drop one
    /// kind of stray channel message and makes CreateForwarding choose ports itself.
    /// </summary>
    private bool legacyServer;

    /// <summary>
    /// Set from two markers in the server identification; lets Authenticate move on to
    /// keyboard-interactive after a rejected password instead of failing.
    /// </summary>
    private bool passwordFallbackAllowed;

    /// <summary>
    /// Rotating offset for ports picked by CreateForwarding on legacy servers; zero means not
    /// seeded yet.
    /// </summary>
    private int nextForwardPort;

    private SocketFactory socketFactory;

    private SshServerInfo serverInfo;

    public event EventHandler<SshMessageEventArgs> MessageReceived;

    public event EventHandler<SshFingerprintEventArgs> FingerprintVerifying;

    public event EventHandler<ForwardingRequestEventArgs> ForwardingRequested;

    public event EventHandler<SshAuthenticationRequestEventArgs> AuthenticationRequesting;

    protected virtual void OnMessageReceived(SshMessageEventArgs args) {
        // The delegate is copied to a local first, so a handler removed on another thread between
        // the check and the call cannot cause a null invocation.
        EventHandler<SshMessageEventArgs> handler = MessageReceived;
        if ((object)handler != null) {
            handler(this, args);
        }
    }

    private void RaiseBannerMessage(string message) {
        // Banner text is logged at Info and then passed to MessageReceived subscribers.
        LogFormat(LogLevel.Info, StringLookup.GetString(12021), message);
        OnMessageReceived(new SshMessageEventArgs(message));
    }

    /// <summary>
    /// With no subscriber the key is rejected, so key exchange fails unless something handles
    /// FingerprintVerifying.
    /// </summary>
    protected virtual void OnFingerprintVerifying(SshFingerprintEventArgs args) {
        EventHandler<SshFingerprintEventArgs> eventHandler = FingerprintVerifying;
        if ((object)eventHandler != null) {
            eventHandler(this, args);
        } else {
            args.Accept = false;
        }
    }

    /// <summary>
    /// Called by NegotiateKeys after the exchange has produced the host key. A throwing handler and
    /// an explicit rejection both end in a KeyExchangeFailed SshException; the handler's own
    /// exception is only logged.
    /// </summary>
    private void VerifyFingerprint(SshPublicKey key) {
        SshFingerprintEventArgs sshFingerprintEventArgs = new SshFingerprintEventArgs(key);
        try {
            OnFingerprintVerifying(sshFingerprintEventArgs);
        } catch (Exception ex) {
            LogFormat(LogLevel.Info, StringLookup.GetString(12000), ex);
            throw new SshException(SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(11957));
        }
        if (!sshFingerprintEventArgs.Accept) {
            LogMessage(LogLevel.Info, StringLookup.GetString(12116));
            throw new SshException(SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(12159));
        }
    }

    protected bool HasFingerprintHandlers => FingerprintVerifying != null;

    public bool HasForwardingHandlers => ForwardingRequested != null;

    /// <summary>
    /// With no subscriber the args are marked unhandled, which RequestAuthentication turns into an
    /// error only when there are prompts to answer.
    /// </summary>
    protected virtual void OnAuthenticationRequesting(SshAuthenticationRequestEventArgs args) {
        EventHandler<SshAuthenticationRequestEventArgs> eventHandler = AuthenticationRequesting;
        if ((object)eventHandler != null) {
            eventHandler(this, args);
        } else {
            args.MarkUnhandled();
        }
    }

    /// <summary>
    /// Raises AuthenticationRequesting and returns the answered items. Cancel always aborts. An
    /// unhandled request with zero prompts passes through and returns its items, so
    /// keyboard-interactive can still reply to an empty info request.
    /// </summary>
    private SshAuthenticationRequestItemCollection RequestAuthentication(string name, string instructions, string[] prompts, bool[] echo) {
        LogMessage(LogLevel.Info, StringLookup.GetString(12052));
        SshAuthenticationRequestEventArgs sshAuthenticationRequestEventArgs = new SshAuthenticationRequestEventArgs(name, instructions, prompts, echo);
        OnAuthenticationRequesting(sshAuthenticationRequestEventArgs);
        if (sshAuthenticationRequestEventArgs.Cancel) {
            LogMessage(LogLevel.Info, StringLookup.GetString(12092));
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(12092));
        }
        if (sshAuthenticationRequestEventArgs.IsUnhandled && prompts.Length > 0) {
            LogMessage(LogLevel.Info, StringLookup.GetString(12067));
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(12259));
        }
        return sshAuthenticationRequestEventArgs.Items;
    }

    protected bool HasAuthenticationHandlers => AuthenticationRequesting != null;

    internal object SyncRoot => syncRoot;

    /// <summary>
    /// Get returns -1 for the unlimited setting. Set rejects values below -1, stores int.MaxValue
    /// for -1 and 0, and raises 1 to 999 up to 1000: setting 250 reads back as 1000, and setting 0
    /// reads back as -1.
    /// </summary>
    public int Timeout {
        get {
            if (timeout == int.MaxValue) {
                return -1;
            }
            return timeout;
        }
        set {
            if (value < -1) {
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(16654));
            }
            if (value < 1) {
                timeout = int.MaxValue;
                return;
            }
            if (value < 1000) {
                value = 1000;
            }
            timeout = value;
        }
    }

    public ISocket ActiveTransport => socket;

    public Encoding Encoding {
        get {
            return encoding;
        }
        set {
            if (value == null) {
                throw new ArgumentNullException(StringLookup.GetString(26928));
            }
            if (encoding != value) {
                encoding = value;
            }
        }
    }

    /// <summary>
    /// Throws instead of returning null when no socket exists; Fail clears the socket, so this also
    /// throws after a disconnect.
    /// </summary>
    public EndPoint LocalEndPoint {
        get {
            ISocket obj = socket;
            if (obj == null) {
                throw new InvalidOperationException(StringLookup.GetString(10328));
            }
            return obj.LocalEndPoint;
        }
    }

    public EndPoint RemoteEndPoint {
        get {
            ISocket obj = socket;
            if (obj == null) {
                throw new InvalidOperationException(StringLookup.GetString(10328));
            }
            return obj.RemoteEndPoint;
        }
    }

    public ConnectionEndPoints SocketInfo {
        get {
            ISocket obj = socket;
            if (obj == null) {
                throw new InvalidOperationException(StringLookup.GetString(10328));
            }
            return new ConnectionEndPoints(obj);
        }
    }

    /// <summary>
    /// Returns IsLoggingEnabled, which this class overrides to report whether a socket exists and
    /// is connected.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This property has been deprecated. Please use IsConnected instead.")]
    [Browsable(false)]
    public bool IsConnectedLegacy => IsLoggingEnabled;

    /// <summary>
    /// Returns IsSensitiveDataEnabled, which this class overrides to return the authenticated flag.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This property has been deprecated. Please use IsAuthenticated instead.")]
    public bool IsAuthenticatedLegacy => IsSensitiveDataEnabled;

    /// <summary>
    /// False without a socket, otherwise the socket's own IsConnected.
    /// </summary>
    public override bool IsLoggingEnabled {
        get {
            ISocket obj = socket;
            if (obj == null) {
                return false;
            }
            return obj.IsConnected;
        }
    }

    public override bool IsSensitiveDataEnabled => authenticated;

    /// <summary>
    /// The settings become frozen once ExchangeVersions runs, after which assignment throws. Null
    /// restores defaults, and a frozen value is stored as its clone.
    /// </summary>
    public SshSettings Algorithms {
        get {
            return settings;
        }
        set {
            if (settings.IsFrozen) {
                throw new InvalidOperationException(StringLookup.GetString(10204));
            }
            if (value == null) {
                value = new SshSettings();
            }
            if (value.IsFrozen) {
                settings = value.Clone();
            } else {
                settings = value;
            }
        }
    }

    public SshOptions Options {
        get {
            return options;
        }
        set {
            options = value;
        }
    }

    public SshCipher Cipher => cipher;

    /// <summary>
    /// Reads the key stored by NegotiateKeys, so it is meant for use after key exchange.
    /// </summary>
    public SshFingerprint HostFingerprint => serverKey.Fingerprint;

    public SshServerInfo ServerInfo {
        get {
            return serverInfo;
        }
        private set {
            serverInfo = value;
        }
    }

    public SshPublicKey ServerHostKey => serverKey;

    public SshSessionState State => connectionState;

    public string ServerVersion => serverVersion;

    /// <summary>
    /// True when the server identification contains the substring from lookup 10363; Authenticate
    /// then sends an unsigned public-key query first and signs only after the server accepts the
    /// key.
    /// </summary>
    private bool RequiresPublicKeyQuery() {
        if (serverVersion == null) {
            return false;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10363)) >= 0) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Requires two identification substrings and at least one of five more. When true,
    /// NegotiateKeys derives 16-byte keys for SHA-1 MACs instead of keys as long as the digest.
    /// </summary>
    private bool HasShortMacKeyBug() {
        if (serverVersion == null) {
            return false;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10354)) < 0) {
            return false;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10350)) < 0) {
            return false;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10341)) >= 0) {
            return true;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10271)) >= 0) {
            return true;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10265)) >= 0) {
            return true;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10258)) >= 0) {
            return true;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10251)) >= 0) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when the server identification contains the substring from lookup 10244; false while no
    /// identification is known.
    /// </summary>
    internal bool HasLegacyMarker() {
        if (serverVersion == null) {
            return false;
        }
        if (serverVersion.IndexOf(StringLookup.GetString(10244)) >= 0) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each log line goes to Source tagged with the same session type name.
    /// </summary>
    internal void LogMessage(LogLevel level, string message) {
        Source.Write(level, StringLookup.GetString(28296), message);
    }

    internal void LogFormat(LogLevel level, string format, params object[] args) {
        LoggerExtensions.LogFormat(Source, level, StringLookup.GetString(28296), format, args);
    }

    internal void LogBytes(LogLevel level, string message, byte[] data, int offset, int count) {
        Source.Write(level, StringLookup.GetString(28296), message, data, offset, count);
    }

    /// <summary>
    /// Formats the exception only when Source keeps Error entries, avoiding the ToString cost
    /// otherwise.
    /// </summary>
    internal void LogException(Exception error) {
        if (Source.Level <= LogLevel.Error) {
            LogMessage(LogLevel.Error, error.ToString());
        }
    }

    internal void LogExceptionAt(LogLevel level, Exception error) {
        if (Source.Level <= level) {
            LogMessage(level, error.ToString());
        }
    }

    /// <summary>
    /// Lets the Socket constructor reject null before SocketWrapper is built inside the constructor
    /// chain.
    /// </summary>
    private static Socket CheckSocket(Socket socket) {
        if (socket == null) {
            throw new ArgumentNullException(StringLookup.GetString(26998));
        }
        return socket;
    }

    public SshSession2()
        : this((ISocket)null) {
    }

    public SshSession2(Socket socket)
        : this((ISocket)new SocketWrapper(CheckSocket(socket))) {
    }

    /// <summary>
    /// A socket that is already connected puts the session in Connecting, the state in which
    /// Negotiate runs ExchangeVersions; with no socket the state stays Idle for Connect.
    /// Configuration errors from OptionsFactory are rethrown as SshException.
    /// </summary>
    public SshSession2(ISocket socket) {
        if (socket != null) {
            this.socket = socket;
            if (socket.IsConnected) {
                connectionState = SshSessionState.Connecting;
            }
        }
        serverHostName = null;
        try {
            SetLastStatus(OptionsFactory.Create());
        } catch (ConfigurationException ex) {
            throw new SshException(ex.Message);
        }
    }

    internal bool IsAborted => aborted;

    /// <summary>
    /// Reads until at least required bytes are buffered. Returns true when enough data is there,
    /// false when the session or socket is closed or the peer ends the stream, and null when
    /// waitMilliseconds is not negative and the poll expires. -1 skips polling and blocks in
    /// Receive.
    /// </summary>
    private bool? FillReceiveBuffer(int required, int waitMilliseconds) {
        if (receivedLength >= required) {
            return true;
        }
        if (connectionState == SshSessionState.Closed) {
            return false;
        }
        // Doubles the buffer until it fits, keeping buffered bytes: from 36864 with 100000
        // required it grows to 73728 and then 147456. Requests of 1048576 bytes or more are
        // refused as a protocol error.
        if (required > receiveBuffer.Length) {
            if (required >= 1048576) {
                throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(10299), required));
            }
            int size = receiveBuffer.Length;
            while (size < required) {
                size *= 2;
            }
            byte[] array = new byte[size];
            Array.Copy(receiveBuffer, 0, array, 0, receivedLength);
            receiveBuffer = array;
        }
        ISocket obj = socket;
        if (obj == null) {
            return false;
        }
        try {
            do {
                // Poll takes microseconds, hence the multiplication; an expired poll returns null
                // without changing the state.
                if (waitMilliseconds >= 0 && !obj.Poll(waitMilliseconds * 1000, SelectMode.SelectRead)) {
                    return null;
                }
                // Zero bytes, or a socket that reports not connected, counts as the peer closing:
                // the state becomes Closed and the socket is closed under syncRoot.
                int count = (obj.IsConnected ? obj.Receive(receiveBuffer, receivedLength, receiveBuffer.Length - receivedLength, SocketFlags.None) : 0);
                if (count == 0) {
                    lock (syncRoot) {
                        connectionState = SshSessionState.Closed;
                        closeReason = StringLookup.GetString(10443);
                        obj.Close();
                    }
                    LogMessage(LogLevel.Debug, StringLookup.GetString(10466));
                    return false;
                }
                receivedLength += count;
            } while (receivedLength < required);
            return true;
        } catch (SocketException ex) {
            // Socket error 10053 with nothing buffered is treated as an ordinary close; any other
            // socket error becomes an SshException from CreateSocketException with the close
            // reason recorded.
            if (receivedLength == 0 && NetworkHelper.ErrorCode(ex) == 10053) {
                lock (syncRoot) {
                    connectionState = SshSessionState.Closed;
                    closeReason = StringLookup.GetString(10379);
                    obj.Close();
                }
                LogMessage(LogLevel.Info, StringLookup.GetString(10415));
                return false;
            }
            closeReason = StringLookup.GetString(10569);
            throw CreateSocketException(SshDisconnectReason.ConnectionLost, NetworkHelper.GetErrorMessage(ex), ex);
        }
    }

    /// <summary>
    /// Writes one packet or hands it to the thread already writing. duringKeyExchange lets
    /// key-exchange packets through while the state is Negotiating; other packets spin with
    /// Thread.Sleep(0) until the state is Ready again. Closed throws with the recorded close
    /// reason, and any other state is a protocol error.
    /// </summary>
    internal void SendPacket(SerializableBase packet, bool duringKeyExchange) {
        bool queued = false;
        while (true) {
            lock (syncRoot) {
                switch (connectionState) {
                    case SshSessionState.Closed:
                        throw new SshException(SshExceptionStatus.ConnectionClosed, closeReason ?? StringLookup.GetString(10608));
                    case SshSessionState.Negotiating:
                    case SshSessionState.Ready:
                        break;
                    default:
                        throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(10517));
                }
                // The first thread here becomes the writer; later ones queue their packet and wait
                // for IsMarked instead of writing in parallel.
                if (connectionState != SshSessionState.Negotiating || duringKeyExchange) {
                    if (!sending) {
                        sending = true;
                    } else {
                        queued = true;
                        sendQueue.Enqueue(packet);
                    }
                    break;
                }
            }
            Thread.Sleep(0);
        }
        if (queued) {
            // A queued caller returns once the writer marks its packet as sent, or throws if the
            // writer recorded a failure.
            while (!packet.IsMarked) {
                if (sendException != null) {
                    throw CreateSocketException(SshDisconnectReason.ProtocolError, StringLookup.GetString(10712), sendException);
                }
                Thread.Sleep(0);
            }
            return;
        }
        // Writer loop: after its own packet it keeps dequeuing and writing queued packets, and
        // clears the sending flag only when it finds the queue empty under syncRoot, so no queued
        // packet is left without a writer.
        while (true) {
            try {
                packetStream.SetLength(0L);
                packet.WriteTo(packetStream);
                byte[] buffer = packetStream.GetBuffer();
                // The first byte of the serialised payload is the SSH message type, used here only
                // for logging.
                SshPacketType type = (SshPacketType)buffer[0];
                int length = (int)packetStream.Length;
                if (Source.Level <= LogLevel.Verbose) {
                    // Authentication requests and info responses can hold passwords, so at Verbose
                    // level only their name and length are logged unless Source.Enabled is set.
                    if ((type == SshPacketType.SSH_MSG_USERAUTH_REQUEST || type == SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE) && !Source.Enabled) {
                        LogMessage(LogLevel.Verbose, StringUtilities.Format(StringLookup.GetString(10748), GetPacketName(type), length));
                    } else {
                        LogBytes(LogLevel.Verbose, StringUtilities.Format(StringLookup.GetString(10645), GetPacketName(type), length), buffer, 0, length);
                    }
                }
                // Leaves 8192 bytes of room for what the cipher adds to the plain packet.
                if (sendBuffer.Length < length + 8192) {
                    sendBuffer = new byte[length + 8192];
                }
                length = sendCipher.EncryptPacket(buffer, length, sendBuffer);
                socket.Write(sendBuffer, 0, length, SocketFlags.None);
                packet.IsMarked = true;
                lock (syncRoot) {
                    if (sendQueue.Count == 0) {
                        sending = false;
                        break;
                    }
                    packet = (SerializableBase)sendQueue.Dequeue();
                }
            } catch (Exception ex) {
                Exception error;
                Exception cause = ex;
                if (ex is ObjectDisposedException) {
                    error = new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10443));
                    cause = error;
                } else {
                    error = CreateSocketException(SshDisconnectReason.ProtocolError, StringLookup.GetString(10712), ex);
                }
                lock (syncRoot) {
                    sending = false;
                    sendException = cause;
                }
                Fail(error);
                throw error;
            }
        }
    }

    /// <summary>
    /// Non-socket errors keep the given reason. Socket errors get a message chosen by their code
    /// and are reported as ConnectionLost whatever reason was passed.
    /// </summary>
    private static SshException CreateSocketException(SshDisconnectReason level, string message, Exception inner) {
        SocketException socketError = inner as SocketException;
        if (socketError == null) {
            return new SshException(level, message, inner);
        }
        switch (NetworkHelper.ErrorCode(socketError)) {
            case 10038:
                message = StringLookup.GetString(10569);
                break;
            case 10053:
                message = StringLookup.GetString(10379);
                break;
            case 10054:
                message = StringLookup.GetString(10443);
                break;
        }
        return new SshException(SshDisconnectReason.ConnectionLost, message, inner);
    }

    /// <summary>
    /// The ordinary sending path for callers; such packets are held while the session is
    /// Negotiating.
    /// </summary>
    internal void Send(SerializableBase packet) {
        SendPacket(packet, false);
    }

    /// <summary>
    /// Reads and decrypts one packet into packet and returns the decrypted length, or -1 when the
    /// connection closed cleanly before a new packet started. A close in the middle of a packet
    /// throws.
    /// </summary>
    private int ReceivePacket(out byte[] packet) {
        if (aborted) {
            throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10608));
        }
        // Reads only one cipher block first, enough for BeginPacket to decrypt the header and
        // learn the full packet size.
        bool? filled = FillReceiveBuffer(receiveCipher.BlockSize, -1);
        if (!filled.HasValue) {
            packet = null;
            return 0;
        }
        if (!filled.Value) {
            if (receivedLength > 0 && socket != null) {
                throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10443));
            }
            packet = null;
            return -1;
        }
        // failed is true only around the cipher calls, so the finally block aborts the session for
        // header, length or decryption errors but not for a timeout or close while waiting for the
        // rest of the packet. The stage flags choose the log message.
        bool failed = false;
        bool headerRead = false;
        bool decrypted = false;
        int headerLength = 0;
        int packetLength = 0;
        try {
            failed = true;
            headerLength = receiveCipher.BeginPacket(receiveBuffer);
            headerRead = true;
            packetLength = receiveCipher.ReadPacketLength(receiveBuffer);
            failed = false;
            // packetLength counts every byte this packet occupies in receiveBuffer; the rest is
            // read with the session timeout, and a timeout throws.
            if (packetLength > receivedLength) {
                filled = FillReceiveBuffer(packetLength, timeout);
                if (!filled.HasValue) {
                    throw new SshException(SshExceptionStatus.Timeout, StringLookup.GetString(24030));
                }
                if (!filled.Value) {
                    if (socket != null) {
                        throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10443));
                    }
                    packet = null;
                    return -1;
                }
            }
            failed = true;
            int result = receiveCipher.DecryptPacket(receiveBuffer, out packet);
            decrypted = true;
            failed = false;
            // Moves any bytes of the next packet to the front so the next call starts at index 0.
            receivedLength -= packetLength;
            Array.Copy(receiveBuffer, packetLength, receiveBuffer, 0, receivedLength);
            return result;
        } finally {
            if (failed) {
                if (!headerRead) {
                    LogMessage(LogLevel.Debug, StringLookup.GetString(10677));
                } else if (!decrypted) {
                    LogMessage(LogLevel.Debug, StringLookup.GetString(10819));
                    LogBytes(LogLevel.Verbose, StringLookup.GetString(10764), receiveBuffer, 0, headerLength);
                } else {
                    LogMessage(LogLevel.Debug, StringLookup.GetString(10752));
                    LogBytes(LogLevel.Verbose, StringLookup.GetString(10960), receiveBuffer, 0, packetLength);
                }
                lock (syncRoot) {
                    aborted = true;
                    connectionState = SshSessionState.Closed;
                    closeReason = StringLookup.GetString(10608);
                    socket.Close();
                }
            }
        }
    }

    /// <summary>
    /// Ends the session: sends a disconnect message when it can, then marks the state Closed and
    /// closes the socket. Nothing happens when the state is Idle or Closed. A null error means a
    /// normal disconnect with reason 11; other errors use reason 2 unless the SshException carries
    /// its own reason.
    /// </summary>
    internal void Fail(Exception error) {
        SshSessionState current = connectionState;
        if (current == SshSessionState.Idle || current == SshSessionState.Closed) {
            return;
        }
        try {
            bool skipMessage = false;
            uint reason;
            string description;
            if (error == null) {
                reason = 11u;
                description = StringLookup.GetString(10996);
            } else {
                reason = 2u;
                SshException sshError = error as SshException;
                if (sshError != null) {
                    // A non-transport SshException skips the disconnect message, but the finally
                    // block still closes the connection.
                    if (!sshError.IsTransportError) {
                        return;
                    }
                    // When the error came from a disconnect sent by the server, no message is sent
                    // back.
                    skipMessage = sshError.DisconnectReceived;
                    if (sshError.DisconnectReason > 0) {
                        reason = (uint)sshError.DisconnectReason;
                    }
                    description = sshError.Message;
                } else {
                    description = StringLookup.GetString(10948);
                }
            }
            if (!skipMessage) {
                // Sending the disconnect is best effort; failures are ignored because the socket
                // is closed next anyway.
                try {
                    DisconnectMessage message = new DisconnectMessage(reason, description);
                    SendPacket(message, true);
                } catch {
                }
            }
        } finally {
            // Clears the socket under syncRoot so later calls see none, then closes it outside the
            // lock with errors ignored.
            ISocket obj;
            lock (syncRoot) {
                connectionState = SshSessionState.Closed;
                obj = socket;
                socket = null;
            }
            try {
                obj.Close();
            } catch {
            }
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("This method has been deprecated. Please use Disconnect or Dispose instead.")]
    public void DisconnectLegacy() {
        Disconnect();
    }

    /// <summary>
    /// Graceful close through Fail(null); errors are logged and rethrown.
    /// </summary>
    public void Disconnect() {
        try {
            Fail(null);
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Closes without a disconnect message and disposes the watchdog; a second call returns at once
    /// because the state is already Closed.
    /// </summary>
    public void Dispose() {
        lock (syncRoot) {
            if (connectionState == SshSessionState.Closed) {
                return;
            }
            connectionState = SshSessionState.Closed;
            if (socket != null) {
                socket.Close();
            }
            if (watchdog != null) {
                watchdog.Dispose();
            }
        }
    }

    /// <summary>
    /// Readable packet names for log lines; unknown types become a fixed prefix followed by the
    /// numeric type.
    /// </summary>
    private static string GetPacketName(SshPacketType type) {
        switch (type) {
            case SshPacketType.SSH_MSG_DISCONNECT:
                return StringLookup.GetString(10980);
            case SshPacketType.SSH_MSG_IGNORE:
                return StringLookup.GetString(10897);
            case SshPacketType.SSH_MSG_UNIMPLEMENTED:
                return StringLookup.GetString(10882);
            case SshPacketType.SSH_MSG_DEBUG:
                return StringLookup.GetString(10924);
            case SshPacketType.SSH_MSG_SERVICE_REQUEST:
                return StringLookup.GetString(11102);
            case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
                return StringLookup.GetString(11078);
            case SshPacketType.SSH_MSG_EXT_INFO:
                return StringLookup.GetString(11119);
            case SshPacketType.SSH_MSG_KEXINIT:
                return StringLookup.GetString(11038);
            case SshPacketType.SSH_MSG_NEWKEYS:
                return StringLookup.GetString(11022);
            case SshPacketType.SSH_MSG_KEXDH_INIT:
                return StringLookup.GetString(13742);
            case SshPacketType.SSH_MSG_KEXDH_REPLY:
                return StringLookup.GetString(13919);
            case SshPacketType.SSH_MSG_KEX_DH_GEX_INIT:
                return StringLookup.GetString(11070);
            case SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY:
                return StringLookup.GetString(11046);
            case SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST:
                return StringLookup.GetString(11213);
            case SshPacketType.SSH_MSG_USERAUTH_REQUEST:
                return StringLookup.GetString(11250);
            case SshPacketType.SSH_MSG_USERAUTH_FAILURE:
                return StringLookup.GetString(11161);
            case SshPacketType.SSH_MSG_USERAUTH_SUCCESS:
                return StringLookup.GetString(11136);
            case SshPacketType.SSH_MSG_USERAUTH_BANNER:
                return StringLookup.GetString(11175);
            case SshPacketType.SSH_MSG_USERAUTH_GSSAPI_EXCHANGE_COMPLETE:
                return StringLookup.GetString(13391);
            case SshPacketType.SSH_MSG_USERAUTH_GSSAPI_ERROR:
                return StringLookup.GetString(13413);
            case SshPacketType.SSH_MSG_USERAUTH_GSSAPI_ERRTOK:
                return StringLookup.GetString(13319);
            case SshPacketType.SSH_MSG_USERAUTH_GSSAPI_MIC:
                return StringLookup.GetString(13352);
            case SshPacketType.SSH_MSG_USERAUTH_PK_OK:
                return StringLookup.GetString(13904);
            case SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE:
                return StringLookup.GetString(13948);
            case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
                return StringLookup.GetString(13516);
            case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
                return StringLookup.GetString(13557);
            case SshPacketType.SSH_MSG_REQUEST_FAILURE:
                return StringLookup.GetString(13469);
            case SshPacketType.SSH_MSG_CHANNEL_OPEN:
                return StringLookup.GetString(13445);
            case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
                return StringLookup.GetString(13488);
            case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
                return StringLookup.GetString(13646);
            case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
                return StringLookup.GetString(13681);
            case SshPacketType.SSH_MSG_CHANNEL_DATA:
                return StringLookup.GetString(13587);
            case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
                return StringLookup.GetString(13630);
            case SshPacketType.SSH_MSG_CHANNEL_EOF:
                return StringLookup.GetString(13600);
            case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
                return StringLookup.GetString(13772);
            case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
                return StringLookup.GetString(13814);
            case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
                return StringLookup.GetString(13726);
            case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
                return StringLookup.GetString(13702);
            default:
                return StringLookup.GetString(13928) + (int)(byte)type;
        }
    }

    /// <summary>
    /// Tells a waiter whether to keep waiting: true while Negotiating or Ready with a running
    /// watchdog, false after a clean close. Throws the packet thread's recorded error, throws when
    /// the watchdog is gone but the state is not Closed, and throws when the session was aborted.
    /// </summary>
    private bool CheckConnection() {
        if (receiveException != null) {
            SshException ex = receiveException as SshException;
            if (ex != null) {
                throw new SshException(ex.DisconnectReason, ex.Message, ex);
            }
            throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(13848));
        }
        if (watchdog == null) {
            if (connectionState == SshSessionState.Closed) {
                return false;
            }
            throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10608));
        }
        switch (connectionState) {
            case SshSessionState.Closed:
                if (aborted) {
                    throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10608));
                }
                return false;
            case SshSessionState.Negotiating:
            case SshSessionState.Ready:
                return true;
            default:
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(10517));
        }
    }

    /// <summary>
    /// Waits up to the session timeout with WaitOptions.None, so a timeout or a closed connection
    /// throws rather than yielding a default result.
    /// </summary>
    internal TResult WaitForResult<TResult, TState>(WaitPredicate<TResult, TState> predicate, TState argument) {
        return WaitForResultCore<TResult, TState>(predicate, timeout, WaitOptions.None, argument, default(TResult), default(TResult));
    }

    /// <summary>
    /// Blocks until predicate yields a result. The predicate runs under the waiters lock, which the
    /// packet thread also holds while dispatching and signalling, so no signal is lost between a
    /// failed check and registration. waitMilliseconds 0 checks once, -1 waits without limit.
    /// Timeout and close throw unless the matching flag is set, in which case timeoutValue or
    /// closedValue is returned.
    /// </summary>
    internal TResult WaitForResultCore<TResult, TState>(WaitPredicate<TResult, TState> predicate, int waitMilliseconds, WaitOptions waitOptions, TState argument, TResult timeoutValue, TResult closedValue) {
        ManualResetEvent waitHandle = null;
        TResult result;
        try {
            lock (syncRoot) {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                // The watchdog thread has to keep dispatching packets; blocking it here would wait
                // for packets only it could deliver.
                if (watchdogThreadId.HasValue && threadId == watchdogThreadId.Value) {
                    throw new InvalidOperationException(StringLookup.GetString(13884));
                }
            }
            lock (waiters) {
                if (predicate(out result, argument)) {
                    return result;
                }
                if (waitMilliseconds == 0) {
                    if ((waitOptions & WaitOptions.ThrowOnTimeout) == 0) {
                        throw new SshException(SshExceptionStatus.Timeout, StringLookup.GetString(24030));
                    }
                    return timeoutValue;
                }
                if (freeWaitHandles.Count > 0) {
                    int last = freeWaitHandles.Count - 1;
                    waitHandle = freeWaitHandles[last];
                    freeWaitHandles.RemoveAt(last);
                } else {
                    waitHandle = new ManualResetEvent(false);
                }
                waiters.Add(waitHandle);
            }
            // The deadline is checked when a wait expires: with 60000 ms, a signal at 20000 ms
            // that leaves the predicate false starts another wait of the same length, and when
            // that expires the negative remainder ends in a timeout.
            int deadline = Environment.TickCount + waitMilliseconds;
            while (true) {
                if (!CheckConnection()) {
                    if ((waitOptions & WaitOptions.ThrowOnClosed) == 0) {
                        throw new SshException(SshExceptionStatus.ConnectionClosed, closeReason ?? StringLookup.GetString(10443));
                    }
                    return closedValue;
                }
                if (!waitHandle.WaitOne(waitMilliseconds, false)) {
                    waitMilliseconds = deadline - Environment.TickCount;
                    if (waitMilliseconds >= 0) {
                        continue;
                    }
                    if ((waitOptions & WaitOptions.ThrowOnTimeout) == 0) {
                        throw new SshException(SshExceptionStatus.Timeout, StringLookup.GetString(24030));
                    }
                    return timeoutValue;
                }
                lock (waiters) {
                    if (predicate(out result, argument)) {
                        break;
                    }
                    // SignalWaiters removed this event from the list, so it is reset and
                    // registered again before the next wait.
                    waitHandle.Reset();
                    waiters.Add(waitHandle);
                }
            }
            return result;
        } finally {
            // Returns the event to the pool in reset state whatever the outcome.
            if (waitHandle != null) {
                lock (waiters) {
                    waiters.Remove(waitHandle);
                    waitHandle.Reset();
                    freeWaitHandles.Add(waitHandle);
                }
            }
        }
    }

    /// <summary>
    /// Creates the watchdog once. Bytes already buffered, such as those read after the
    /// identification line, are processed before the watchdog starts, so nothing waits for socket
    /// data that has already arrived.
    /// </summary>
    private void StartWatchdog() {
        lock (syncRoot) {
            if (watchdog != null) {
                return;
            }
            watchdog = new ConnectionWatchdog(this, StringLookup.GetString(14042));
        }
        lock (processLock) {
            while (receivedLength > 0) {
                if (!ProcessNextPacket()) {
                    break;
                }
            }
        }
        watchdog.Start();
    }

    ISocket IConnectionProbe.Peer => socket;

    /// <summary>
    /// Called by the watchdog: processes one packet and keeps going while buffered bytes remain.
    /// Returning false stops it; then the watchdog reference is cleared and all waiters are woken
    /// so CheckConnection can report the close or the recorded error.
    /// </summary>
    bool IConnectionProbe.IsAlive() {
        bool keepRunning = false;
        try {
            try {
                // Recorded so WaitForResultCore can detect being called on this thread, for
                // example from an event handler raised during dispatch.
                watchdogThreadId = Thread.CurrentThread.ManagedThreadId;
                do {
                    keepRunning = ProcessNextPacket();
                    if (!keepRunning) {
                        break;
                    }
                } while (receivedLength > 0);
            } catch (Exception ex) {
                keepRunning = false;
                Fail(ex);
                receiveException = ex;
                LogFormat(LogLevel.Error, StringLookup.GetString(14026), ex);
            }
        } finally {
            watchdogThreadId = null;
        }
        if (!keepRunning) {
            lock (syncRoot) {
                watchdog = null;
            }
            lock (waiters) {
                SignalWaiters();
            }
        }
        return keepRunning;
    }

    private void SignalWaiters() {
        foreach (ManualResetEvent waitHandle in waiters) {
            waitHandle.Set();
        }
        waiters.Clear();
    }

    /// <summary>
    /// Receives and handles one packet and returns false when processing must stop. A KEXINIT that
    /// arrives outside Negotiating starts a server-initiated rekey on a pool thread, because
    /// NegotiateKeys waits for packets that this thread delivers.
    /// </summary>
    private bool ProcessNextPacket() {
        PendingPacket pending = new PendingPacket();
        pending.Owner = this;
        pending.Payload = null;
        lock (processLock) {
            bool waitForCipher;
            int length;
            byte[] packet;
            lock (receiveCipherLock) {
                // A null cipher means NEWKEYS arrived but the new keys are not installed yet; the
                // thread waits for receiveCipherReady up to the timeout and records a failure if
                // it is never set.
                if (receiveCipher == null) {
                    waitForCipher = true;
                    length = 0;
                    packet = null;
                } else {
                    waitForCipher = false;
                    length = ReceivePacket(out packet);
                }
            }
            if (waitForCipher) {
                if (!receiveCipherReady.WaitOne(timeout, false)) {
                    receiveException = new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(13980));
                    return false;
                }
                return true;
            }
            // A negative length is a clean close, and processing stops; zero means nothing was
            // read this time.
            if (length < 0) {
                return false;
            }
            if (length == 0) {
                return true;
            }
            if (Source.Level <= LogLevel.Verbose) {
                LogBytes(LogLevel.Verbose, StringUtilities.Format(StringLookup.GetString(13960), GetPacketName((SshPacketType)packet[0]), length), packet, 0, length);
            }
            // Type 20 is KEXINIT. The state changes here so SendPacket holds ordinary traffic at
            // once, and the payload is copied because the receive buffer is reused.
            if (packet[0] == 20 && connectionState != SshSessionState.Negotiating) {
                connectionState = SshSessionState.Negotiating;
                pending.Payload = new byte[length];
                Array.Copy(packet, 0, pending.Payload, 0, length);
            } else {
                // Dispatch and signalling happen under the waiters lock so waiting predicates see
                // the effect of each packet.
                lock (waiters) {
                    bool result = DispatchPacket(packet, 0, length);
                    SignalWaiters();
                    return result;
                }
            }
        }
        if (pending.Payload != null) {
            // Runs the rekey off the packet thread; if the work item cannot be queued, the
            // exception ends processing.
            if (!ThreadPoolQueue.QueueWorkItem(new WaitCallback(pending.ProcessPending))) {
                throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(13991));
            }
        }
        return true;
    }

    /// <summary>
    /// Routes a payload by message type: 0 and 50 are answered as unimplemented, 1 to 49 go to
    /// transport handling, 51 to 79 are queued for authentication, 80 to 89 are global requests, 90
    /// is channel open, 91 to 127 go to a channel, and 128 or more is a protocol error. Returns
    /// false only when transport handling asks to stop.
    /// </summary>
    private bool DispatchPacket(byte[] data, int offset, int length) {
        // Carries the payload length and this session into callbacks that may run later on other
        // threads.
        ForwardingState forwardingState = new ForwardingState();
        forwardingState.Length = length;
        forwardingState.Owner = this;
        int type = data[offset];
        if (type == 0) {
            // Type 0 is not a defined message, so the server gets an unimplemented reply naming
            // the received sequence number.
            SendPacket(new UnimplementedMessage(receiveCipher.SequenceNumber), true);
            return true;
        }
        if (type < 50) {
            return DispatchTransportPacket(data, offset, forwardingState.Length);
        }
        if (type < 80) {
            // Type 50 is a user-authentication request, which only clients send.
            if (type == 50) {
                SendPacket(new UnimplementedMessage(receiveCipher.SequenceNumber), true);
                return true;
            }
            byte[] payload = new byte[forwardingState.Length];
            Array.Copy(data, offset, payload, 0, forwardingState.Length);
            lock (syncRoot) {
                if (authenticating) {
                    authQueue.Enqueue(payload);
                }
            }
            // Authentication replies are expected only while an attempt is in progress; otherwise
            // the packet is a protocol error.
            if (!authenticating) {
                throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), type));
            }
            return true;
        }
        if (type < 90) {
            switch ((SshPacketType)(byte)type) {
                case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
                    GlobalRequestMessage request = new GlobalRequestMessage(data, offset, forwardingState.Length, encoding);
                    // Global requests from the server are only parsed; if the server wants a
                    // reply, a ChannelSuccessMessage is sent.
                    if (request.WantReply) {
                        SendPacket(new ChannelSuccessMessage(), true);
                    }
                    break;
                case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
                case SshPacketType.SSH_MSG_REQUEST_FAILURE:
                    PendingGlobalRequest pendingRequest;
                    // Replies carry no identifier, so each is paired with the oldest pending
                    // request; a reply with nothing pending is a protocol error.
                    lock (globalRequests.SyncRoot) {
                        if (globalRequests.Count == 0) {
                            throw new SshException(ProtocolErrorStatus, StringUtilities.Format(StringLookup.GetString(14148), StringLookup.GetString(13469)));
                        }
                        pendingRequest = (PendingGlobalRequest)globalRequests.Dequeue();
                    }
                    try {
                        // On success (type 81) the port comes from the original request or, for a
                        // server-chosen port, from the reply, and a new SshForwardingHandle is
                        // registered under it for CreateForwarding to pick up. A port already
                        // registered is a protocol error.
                        if (type == 81) {
                            RequestSuccessMessage reply = new RequestSuccessMessage(data, offset, forwardingState.Length, encoding, pendingRequest.Type);
                            pendingRequest.SetResponse(reply);
                            int port;
                            switch (pendingRequest.Type) {
                                case GlobalRequestReplyMode.PortInRequest:
                                    port = (int)(uint)pendingRequest.Request.RequestData[1];
                                    break;
                                case GlobalRequestReplyMode.PortInReply:
                                    port = (int)(uint)pendingRequest.Response[0];
                                    break;
                                default:
                                    port = 0;
                                    break;
                            }
                            if (port != 0) {
                                lock (forwardings) {
                                    if (forwardings.ContainsKey(port)) {
                                        throw new SshException(ProtocolErrorStatus, StringUtilities.Format(StringLookup.GetString(14148), StringLookup.GetString(13557)));
                                    }
                                    forwardings.Add(port, new SshForwardingHandle());
                                }
                            }
                        } else {
                            new ChannelSuccessMessage(data, offset, forwardingState.Length, encoding);
                        }
                    } finally {
                        pendingRequest.SetFailed();
                    }
                    break;
                default:
                    SendPacket(new UnimplementedMessage(receiveCipher.SequenceNumber), true);
                    break;
            }
            return true;
        }
        if (type >= 128) {
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(23795), type));
        }
        ChannelHolder holder = new ChannelHolder();
        // For forwarded connections the listening port in the open request selects the registered
        // handle. With a ForwardingRequested subscriber the event runs on the thread pool so a
        // slow handler cannot stall packet processing; otherwise the request waits on the handle
        // for WaitForForwarding. Unknown ports, other channel types and a failed pool queue get a
        // rejection.
        if (type == 90) {
            ChannelOpenRequestMessage openRequest = new ChannelOpenRequestMessage(data, offset, forwardingState.Length, encoding);
            if (openRequest.ChannelType == StringLookup.GetString(21036)) {
                int port = (int)(uint)openRequest.ChannelData[1];
                SshForwardingHandle handle;
                lock (forwardings) {
                    forwardings.TryGetValue(port, out handle);
                }
                if (handle != null) {
                    ForwardingHandlerHolder handlerHolder = new ForwardingHandlerHolder();
                    handlerHolder.Handler = ForwardingRequested;
                    if ((object)handlerHolder.Handler != null) {
                        ForwardingDispatch dispatch = new ForwardingDispatch();
                        dispatch.HandlerHolder = handlerHolder;
                        dispatch.ChannelHolder = holder;
                        dispatch.State = forwardingState;
                        dispatch.Args = new ForwardingRequestEventArgs(this, handle, openRequest);
                        if (ThreadPool.QueueUserWorkItem(new WaitCallback(dispatch.InvokeForwardingEvent))) {
                            return true;
                        }
                        LogMessage(LogLevel.Error, StringLookup.GetString(14179));
                    } else {
                        handle.EnqueueRequest(openRequest);
                        return true;
                    }
                }
            }
            SendForwardingReply(openRequest);
            return true;
        }
        // Channel messages carry a 4-byte recipient channel id after the type byte, so shorter
        // payloads are malformed.
        if (forwardingState.Length < 5) {
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(23795), type));
        }
        uint channelId = ByteUtils.ReadUInt32BigEndian(data, offset + 1);
        holder.Channel = channels[channelId] as ChannelSession;
        // An unknown channel id is a protocol error, except three late-message cases that are
        // logged and dropped: type 101 from legacy servers, type 95 for the channel released last,
        // and type 98 once any channel was released.
        if (holder.Channel == null) {
            if (type == 101 && legacyServer) {
                LogMessage(LogLevel.Debug, StringLookup.GetString(14137));
                return true;
            }
            if (lastClosedChannel != null && lastClosedChannel.LocalChannelId == channelId && type == 95) {
                LogMessage(LogLevel.Debug, StringLookup.GetString(14281));
                return true;
            }
            if (lastClosedChannel != null && type == 98) {
                LogMessage(LogLevel.Debug, StringLookup.GetString(14245));
                return true;
            }
            throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(12350));
        }
        // With DelayChannelClose, a channel close (type 97) is copied and handed to the channel
        // 200 ms later by a timer, under the waiters lock like normal dispatch.
        if ((options & SshOptions.DelayChannelClose) != 0 && type == 97) {
            ChannelDispatch channelDispatch = new ChannelDispatch();
            channelDispatch.Holder = holder;
            channelDispatch.State = forwardingState;
            channelDispatch.Data = new byte[forwardingState.Length];
            Array.Copy(data, offset, channelDispatch.Data, 0, forwardingState.Length);
            CoreUtilities.ScheduleTimerAction(new Action(channelDispatch.CompleteForwardingPacket), new Action<Exception>(LogScheduledError), 200);
            return true;
        }
        holder.Channel.HandleIncoming(data, offset, forwardingState.Length);
        return true;
    }

    /// <summary>
    /// Handles types 1 to 49. Disconnect ends processing, ignore, debug and type 7 are consumed,
    /// unimplemented is fatal, and NEWKEYS switches off the receive cipher. Service accept,
    /// KEXINIT, NEWKEYS and types 30 to 49 are copied to transportQueue for the thread running the
    /// exchange or service request; other types below 30 are protocol errors.
    /// </summary>
    private bool DispatchTransportPacket(byte[] data, int offset, int length) {
        byte type = data[offset];
        switch (type) {
            case 1:
                DisconnectMessage disconnect = new DisconnectMessage(data, offset, length, encoding);
                string description = disconnect.Description;
                // Tidies the server's text for closeReason: "connection reset." becomes
                // "Connection reset".
                if (description.Length > 0) {
                    description = description[0].ToString().ToUpper(CultureInfo.InvariantCulture) + description.Substring(1);
                    description = description.TrimEnd('.');
                }
                closeReason = StringLookup.GetString(12500) + description + StringLookup.GetString(12534);
                LogMessage(LogLevel.Info, closeReason);
                // Fail closes the session; returning false stops the packet loop.
                Fail(null);
                return false;
            case 2:
                return true;
            case 3:
                throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(12460));
            case 4:
                DebugMessage debug = new DebugMessage(data, offset, length, encoding);
                LogFormat(LogLevel.Debug, StringLookup.GetString(12424), debug.Message);
                return true;
            case 7:
                LogMessage(LogLevel.Debug, StringLookup.GetString(12530));
                return true;
            case 6:
            case 20:
                break;
            case 21:
                // NEWKEYS is valid only during key exchange. Everything after it uses new keys, so
                // the old receive cipher is released and set to null and the ready event reset,
                // making ProcessNextPacket wait until NegotiateKeys installs the new one.
                if (connectionState != SshSessionState.Negotiating) {
                    throw new SshException(ProtocolErrorStatus, StringUtilities.Format(StringLookup.GetString(14148), StringLookup.GetString(11022)));
                }
                lock (receiveCipherLock) {
                    if (receiveCipher == null) {
                        throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(12614));
                    }
                    receiveCipher.ReleaseResources();
                    receiveCipher = null;
                    receiveCipherReady.Reset();
                }
                break;
            default:
                // Types 30 to 49 are key-exchange method messages and are queued like KEXINIT.
                if (type < 30) {
                    throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), data[offset]));
                }
                break;
        }
        byte[] payload = new byte[length];
        Array.Copy(data, offset, payload, 0, length);
        lock (syncRoot) {
            transportQueue.Enqueue(payload);
        }
        return true;
    }

    /// <summary>
    /// Predicate for ReadPacket: takes the oldest payload from the given queue under syncRoot, the
    /// same lock DispatchPacket uses to enqueue.
    /// </summary>
    private bool TryDequeue(out byte[] packet, object queueState) {
        Queue queue = (Queue)queueState;
        lock (syncRoot) {
            if (queue.Count > 0) {
                packet = (byte[])queue.Dequeue();
            } else {
                packet = null;
            }
        }
        return packet != null;
    }

    /// <summary>
    /// Blocks up to the session timeout for the next queued transport or authentication payload.
    /// The null check is a backstop, since WaitForResult already throws on timeout and close.
    /// </summary>
    internal byte[] ReadPacket(PacketQueue mode) {
        Queue queue = mode == PacketQueue.Authentication ? authQueue : transportQueue;
        byte[] packet = WaitForResult<byte[], Queue>(new WaitPredicate<byte[], Queue>(TryDequeue), queue);
        if (packet == null) {
            throw new SshException(SshExceptionStatus.Timeout, StringLookup.GetString(24030));
        }
        return packet;
    }

    public void Connect(string serverName) {
        ConnectTo(serverName, 22);
    }

    /// <summary>
    /// Validates arguments, then connects and exchanges identification under syncRoot so no other
    /// call can change the state meanwhile. Key exchange runs afterwards outside the lock because
    /// it waits for the packet thread. A session can connect only from Idle.
    /// </summary>
    public void ConnectTo(string serverName, int port) {
        if (serverName == null) {
            throw new ArgumentNullException(StringLookup.GetString(20150), StringLookup.GetString(17085));
        }
        if (serverName.Trim().Length == 0) {
            throw new ArgumentException(StringLookup.GetString(29646), StringLookup.GetString(20150));
        }
        if (port < 1 || port > 65535) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(20139), port, StringLookup.GetString(29674));
        }
        try {
            lock (syncRoot) {
                if (connectionState != SshSessionState.Idle) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(12642));
                }
                connectionState = SshSessionState.Connecting;
                // A socket given to the constructor is reused; otherwise a ProxiedSocket is
                // created with the current timeout.
                if (socket == null) {
                    socket = new ProxiedSocket();
                    socket.Timeout = timeout;
                }
                LogFormat(LogLevel.Info, StringLookup.GetString(12602), serverName, port, StringLookup.GetString(12761));
                WriteLogEntry(OptionsFactory.Create());
                socket.Connect(serverName, port);
                ExchangeVersions();
                // Host and port become the log context; the host also serves as the prompt name
                // passed to RequestAuthentication.
                LogCategory = serverName;
                LogPriority = port;
                if (serverHostName == null) {
                    serverHostName = serverName;
                }
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
        NegotiateKeys(null);
    }

    /// <summary>
    /// Same flow as ConnectTo for an end point; only an IPEndPoint fills the log context, and
    /// serverHostName stays unset.
    /// </summary>
    public void Connect(EndPoint remoteEndPoint) {
        try {
            lock (syncRoot) {
                if (connectionState != SshSessionState.Idle) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(12642));
                }
                connectionState = SshSessionState.Connecting;
                if (socket == null) {
                    socket = new ProxiedSocket();
                    socket.Timeout = timeout;
                }
                LogFormat(LogLevel.Info, StringLookup.GetString(12750), remoteEndPoint, StringLookup.GetString(12761));
                WriteLogEntry(OptionsFactory.Create());
                socket.Connect(remoteEndPoint);
                ExchangeVersions();
                IPEndPoint ipEndPoint = remoteEndPoint as IPEndPoint;
                if (ipEndPoint != null) {
                    LogCategory = ipEndPoint.Address.ToString();
                    LogPriority = ipEndPoint.Port;
                } else {
                    LogCategory = null;
                    LogPriority = 0;
                }
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
        NegotiateKeys(null);
    }

    /// <summary>
    /// Sends our identification line and reads the server's. Lines before the identification are
    /// skipped, and a first line shaped like a three-digit reply code is rejected. Bytes after the
    /// identification stay in receiveBuffer for the packet layer. Ends in Negotiating.
    /// </summary>
    private void ExchangeVersions() {
        // Freezes the settings from here on, so the Algorithms setter throws.
        settings = settings.MakeReadOnly();
        Version version = CoreUtilities.GetTypeAssemblyVersion(GetType());
        string identification = settings.GetSoftwareVersionString(StringLookup.GetString(12785), version);
        clientVersion = encoding.GetBytes(identification);
        byte[] line = new byte[clientVersion.Length + 2];
        clientVersion.CopyTo(line, 0);
        line[line.Length - 2] = 13;
        line[line.Length - 1] = 10;
        // By default our line goes first; with WaitForServerIdentification it is sent only after
        // the server's line was read.
        bool sendFirst = (options & SshOptions.WaitForServerIdentification) == 0;
        if (sendFirst) {
            LogBytes(LogLevel.Verbose, StringLookup.GetString(17110), line, 0, line.Length);
            socket.Write(line, 0, line.Length, SocketFlags.None);
        }
        bool found = false;
        receivedLength = 0;
        int start = Environment.TickCount;
        int lineCount = 0;
        while (!found) {
            // Polls in one-second steps so the overall timeout is checked even while nothing
            // arrives.
            if (!socket.Poll(1000000, SelectMode.SelectRead)) {
                if (Environment.TickCount - start > timeout) {
                    throw new SshException(SshExceptionStatus.Timeout, StringLookup.GetString(12776));
                }
                continue;
            }
            int count;
            try {
                count = socket.Receive(receiveBuffer, receivedLength, receiveBuffer.Length - receivedLength, SocketFlags.None);
                LogBytes(LogLevel.Verbose, StringLookup.GetString(31215), receiveBuffer, receivedLength, count);
            } catch (SocketException ex) {
                lock (syncRoot) {
                    connectionState = SshSessionState.Closed;
                    socket.Close();
                }
                switch (NetworkHelper.ErrorCode(ex)) {
                    case 10054:
                        throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(12925));
                    case 10053:
                        throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(10379));
                    default:
                        throw new SshException(StringLookup.GetString(13848), ex, SshExceptionStatus.UnclassifiableError);
                }
            }
            if (count == 0) {
                lock (syncRoot) {
                    connectionState = SshSessionState.Closed;
                    socket.Close();
                }
                throw new SshException(SshExceptionStatus.ConnectionClosed, StringLookup.GetString(12925));
            }
            // Scans new bytes for LF. A found line runs from the buffer start to before the LF, or
            // before CR LF: for "abc" CR LF with the LF at i = 4 the line length is 3. Remaining
            // bytes move to the front and the scan restarts at 0 with receivedLength 0.
            for (int i = 0; i < count; i++) {
                if (receiveBuffer[receivedLength + i] != 10) {
                    continue;
                }
                int end;
                if (i > 0 && receiveBuffer[receivedLength + i - 1] == 13) {
                    end = i - 1;
                } else {
                    end = i;
                }
                end += receivedLength;
                byte[] lineBytes = new byte[end];
                Array.Copy(receiveBuffer, 0, lineBytes, 0, end);
                string text = encoding.GetString(lineBytes, 0, lineBytes.Length);
                count -= i + 1;
                Array.Copy(receiveBuffer, receivedLength + (i + 1), receiveBuffer, 0, count);
                receivedLength = 0;
                i = -1;
                lineCount++;
                // Only the first line is tested: three digits followed by a space or dash. Two
                // substrings choose between two error messages.
                if (lineCount == 1 && text.Length >= 4 && char.IsNumber(text[0]) && char.IsNumber(text[1]) && char.IsNumber(text[2])) {
                    if (text[3] == ' ' || text[3] == '-') {
                        if (text.IndexOf(StringLookup.GetString(13021), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(StringLookup.GetString(13016), StringComparison.OrdinalIgnoreCase) >= 0) {
                            throw new SshException(SshDisconnectReason.ByApplication, StringLookup.GetString(13011));
                        }
                        throw new SshException(SshDisconnectReason.ByApplication, StringLookup.GetString(12987));
                    }
                }
                // Version check on characters 4 and 5: with a dot at index 5, a prefix from lookup
                // 13080 or a digit 2 to 9 at index 4 is accepted; without a dot, two digits with
                // the first from 1 to 9 are accepted. Anything else throws
                // ProtocolVersionNotSupported.
                if (text.StartsWith(StringLookup.GetString(13085)) && text.Length >= 6) {
                    bool supported = false;
                    if (text[5] == '.') {
                        if (text.StartsWith(StringLookup.GetString(13080)) || text[4] >= '2' && text[4] <= '9') {
                            supported = true;
                        }
                    } else if (text[4] >= '1' && text[4] <= '9' && text[5] >= '0' && text[5] <= '9') {
                        supported = true;
                    }
                    if (!supported) {
                        throw new SshException(SshDisconnectReason.ProtocolVersionNotSupported, StringLookup.GetString(13071));
                    }
                    LogFormat(LogLevel.Debug, StringLookup.GetString(13105), text);
                    // Kept with the raw line bytes; the bytes enter the key-exchange hash and the
                    // text drives the compatibility checks.
                    serverVersion = text;
                    legacyServer = serverVersion.IndexOf(StringLookup.GetString(13088)) >= 0;
                    passwordFallbackAllowed = serverVersion.IndexOf(StringLookup.GetString(13270)) >= 0 || serverVersion.IndexOf(StringLookup.GetString(13260)) >= 0;
                    found = true;
                    serverVersionBytes = lineBytes;
                    break;
                }
            }
            receivedLength += count;
            // A line that fills the whole buffer without a line feed is refused.
            if (receivedLength >= receiveBuffer.Length) {
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(13249));
            }
        }
        if (!sendFirst) {
            LogBytes(LogLevel.Verbose, StringLookup.GetString(17110), line, 0, line.Length);
            socket.Write(line, 0, line.Length, SocketFlags.None);
        }
        lock (syncRoot) {
            connectionState = SshSessionState.Negotiating;
        }
    }

    /// <summary>
    /// Runs a full key exchange; serverInitPacket is the server's KEXINIT when the server started a
    /// rekey, null otherwise. From Ready it starts a client rekey, from Negotiating it continues an
    /// initial or server-started exchange, and other states throw. The watchdog starts here if
    /// needed so replies can be read. Ends in Ready with new ciphers, or calls Fail and throws.
    /// </summary>
    private void NegotiateKeys(byte[] serverInitPacket) {
        lock (syncRoot) {
            switch (connectionState) {
                case SshSessionState.Ready:
                    // ProcessNextPacket sets Negotiating before handing over a server KEXINIT, so
                    // Ready together with a packet is rejected.
                    if (serverInitPacket != null) {
                        throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(10517));
                    }
                    connectionState = SshSessionState.Negotiating;
                    break;
                case SshSessionState.Negotiating:
                    break;
                default:
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(10517));
            }
            StartWatchdog();
        }
        LogMessage(LogLevel.Info, StringLookup.GetString(13284));
        SshServerInfo info = null;
        try {
            SshSettings currentSettings = settings;
            KeyExchangeInitMessage clientInit = new KeyExchangeInitMessage(currentSettings, serverVersion);
            // Our KEXINIT goes out before reading the server's; its serialised bytes are kept for
            // the exchange hash.
            SendPacket(clientInit, true);
            byte[] clientInitBytes = clientInit.ToBytes(encoding);
            if (serverInitPacket == null) {
                serverInitPacket = ReadPacket(PacketQueue.Transport);
            }
            KeyExchangeInitMessage serverInit = new KeyExchangeInitMessage(serverInitPacket, 0, serverInitPacket.Length, encoding);
            ServerInfo = info = new SshServerInfo(serverInit);
            CipherDescriptor encryptor = serverInit.NegotiateEncryptionClientToServer(clientInit);
            CipherDescriptor decryptor = serverInit.NegotiateEncryptionServerToClient(clientInit);
            // AEAD ciphers authenticate data themselves, so no MAC is negotiated for that
            // direction.
            MacDescriptor sendMac = encryptor != null && encryptor.IsAead ? null : serverInit.NegotiateMacClientToServer(clientInit);
            MacDescriptor receiveMac = decryptor != null && decryptor.IsAead ? null : serverInit.NegotiateMacServerToClient(clientInit);
            string sendCompression = serverInit.NegotiateCompressionClientToServer(clientInit);
            string receiveCompression = serverInit.NegotiateCompressionServerToClient(clientInit);
            SshKeyExchangeAlgorithm keyExchangeAlgorithm;
            string keyExchangeName;
            SshHostKeyAlgorithm hostKeyAlgorithm;
            string hostKeyName;
            KeyExchange keyExchange = serverInit.NegotiateKeyExchange(clientInit, out keyExchangeAlgorithm, out keyExchangeName, out hostKeyAlgorithm, out hostKeyName);
            KeyExchangeUtilities.ValidateKeyExchange(serverInit, keyExchangeAlgorithm, hostKeyAlgorithm, encryptor, decryptor, sendMac, receiveMac);
            // When the server sent a guessed key-exchange packet that does not match, that packet
            // is read and discarded; it must be a key-exchange method message, type 30 or more.
            if (serverInit.FirstKexPacketFollows && !serverInit.HasCompatibleAlgorithms(clientInit)) {
                byte[] guessedPacket = ReadPacket(PacketQueue.Transport);
                if (guessedPacket[0] < 30) {
                    throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), guessedPacket[0]));
                }
            }
            // Kept so the new receive cipher can be built from the current one after the server's
            // NEWKEYS.
            PacketCipher previousReceiveCipher = receiveCipher;
            IDerivedTransform transform;
            byte[] exchangeHash;
            SshPublicKey hostKey;
            keyExchange.ProcessKeyExchange(this, clientVersion, serverVersionBytes, clientInitBytes, serverInitPacket, out transform, out exchangeHash, out hostKey);
            serverKey = hostKey;
            // RSA host keys whose KeySize is below currentSettings.SendBufferSize are rejected:
            // KeySize 1024 against a setting of 2048 throws.
            if (serverKey.KeyAlgorithm == SshHostKeyAlgorithm.RSA) {
                int keySize = serverKey.KeySize;
                int minimumKeySize = currentSettings.SendBufferSize;
                LogFormat(LogLevel.Debug, StringLookup.GetString(13199), keySize, minimumKeySize);
                if (keySize < minimumKeySize) {
                    throw new SshException(SshDisconnectReason.KeyExchangeFailed, StringUtilities.Format(StringLookup.GetString(15435), StringLookup.GetString(21616), keySize, minimumKeySize));
                }
            }
            // The host key is verified before any keys are derived or NEWKEYS is sent.
            VerifyFingerprint(serverKey);
            // The first exchange hash becomes the session id and stays for every later rekey.
            if (sessionId == null) {
                sessionId = (byte[])exchangeHash.Clone();
            }
            // Letters A to F select, in order, the client-to-server IV, server-to-client IV, the
            // two encryption keys and the two MAC keys.
            KeyDerivation2 derivation = transform.CreateKeyDerivation(exchangeHash, sessionId);
            encryptor.SetIv(derivation.DeriveKey('A', encryptor.IvLength));
            decryptor.SetIv(derivation.DeriveKey('B', decryptor.IvLength));
            encryptor.SetKey(derivation.DeriveKey('C', encryptor.KeyLength));
            decryptor.SetKey(derivation.DeriveKey('D', decryptor.KeyLength));
            bool shortMacKey = HasShortMacKeyBug();
            // Servers matching HasShortMacKeyBug get 16-byte SHA-1 MAC keys; others get keys as
            // long as the digest.
            if (sendMac != null) {
                if (shortMacKey && sendMac.MacAlgorithm == SshMacAlgorithm.SHA1) {
                    sendMac.Key = derivation.DeriveKey('E', 16);
                } else {
                    sendMac.Key = derivation.DeriveKey('E', sendMac.DigestLength);
                }
            }
            if (receiveMac != null) {
                if (shortMacKey && receiveMac.MacAlgorithm == SshMacAlgorithm.SHA1) {
                    receiveMac.Key = derivation.DeriveKey('F', 16);
                } else {
                    receiveMac.Key = derivation.DeriveKey('F', receiveMac.DigestLength);
                }
            }
            // Our NEWKEYS has to go out under the old keys, so the send cipher is replaced only
            // after it is sent.
            transform.Release();
            SendPacket(new NewKeysMessage(), true);
            if (encryptor.EncryptionAlgorithm == SshEncryptionAlgorithm.AES && FeatureFlags2.IsAesRestricted) {
                LogMessage(LogLevel.Debug, StringLookup.GetString(15362));
            }
            sendCipher.ReleaseResources();
            // The old send cipher's resources are released first; a compression level is passed
            // only when compression was negotiated for sending.
            sendCipher = encryptor.CreateBoundedCryptoStream(sendCipher, sendMac, sendCompression != null ? (int?)settings.CompressionLevel : null);
            // For the compression named by lookup 20768, MarkFinalBlock is called now;
            // ReadAuthPacket calls it on both ciphers when authentication succeeds.
            if (sendCompression == StringLookup.GetString(20768)) {
                sendCipher.MarkFinalBlock();
            }
            // Waits for the server's NEWKEYS; by then the packet thread has set receiveCipher to
            // null and waits on receiveCipherReady.
            byte[] newKeys = ReadPacket(PacketQueue.Transport);
            new NewKeysMessage(newKeys, 0, newKeys.Length, encoding);
            // Installing the cipher, publishing the negotiated SshCipher, moving to Ready and
            // releasing the packet thread happen as one step under both locks.
            lock (syncRoot) {
                lock (receiveCipherLock) {
                    receiveCipher = decryptor.CreateCryptoStream(previousReceiveCipher, receiveMac, receiveCompression != null);
                    if (receiveCompression == StringLookup.GetString(20768)) {
                        receiveCipher.MarkFinalBlock();
                    }
                    cipher = new SshCipher(sendMac, receiveMac, encryptor, decryptor, keyExchangeAlgorithm, keyExchangeName, hostKeyAlgorithm, hostKeyName, sendCompression != null, receiveCompression != null);
                    connectionState = SshSessionState.Ready;
                    receiveCipherReady.Set();
                }
            }
            LogMessage(LogLevel.Info, StringLookup.GetString(15611));
        } catch (Exception ex) {
            SshException sshError = ex as SshException;
            if (sshError != null) {
                sshError.SetServerInfo(info);
                sshError.Detail = StringLookup.GetString(15589) + (sshError.Detail ?? StringLookup.GetString(15504));
                LogMessage(sshError.Code == StringLookup.GetString(10032) ? LogLevel.Debug : LogLevel.Error, sshError.GetFullMessage());
                Fail(ex);
                throw;
            }
            string message = StringLookup.GetString(15589) + ex.Message;
            LogMessage(LogLevel.Error, message);
            Fail(ex);
            sshError = new SshException(SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(15500), ex);
            sshError.SetServerInfo(info);
            throw sshError;
        }
    }

    /// <summary>
    /// For sessions built on an already connected socket: runs the identification exchange only in
    /// Connecting, then key exchange. Calling it in Ready starts a client rekey.
    /// </summary>
    public void Negotiate() {
        try {
            lock (syncRoot) {
                if (connectionState == SshSessionState.Connecting) {
                    ExchangeVersions();
                }
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
        NegotiateKeys(null);
    }

    /// <summary>
    /// Returns the next authentication payload, raising MessageReceived for each banner and
    /// skipping it. On success (type 52) MarkFinalBlock is called on both ciphers first.
    /// </summary>
    private byte[] ReadAuthPacket() {
        while (true) {
            byte[] packet = ReadPacket(PacketQueue.Authentication);
            switch (packet[0]) {
                case 52:
                    LogMessage(LogLevel.Debug, StringLookup.GetString(15544));
                    receiveCipher.MarkFinalBlock();
                    sendCipher.MarkFinalBlock();
                    return packet;
                case 53:
                    BannerMessage banner = new BannerMessage(packet, 0, packet.Length, encoding);
                    RaiseBannerMessage(banner.Banner);
                    break;
                default:
                    return packet;
            }
        }
    }

    /// <summary>
    /// Sends one raw authentication request with the given method and data and maps the reply:
    /// success sets authenticated, failure becomes Failure or PartialSuccess, and type 60 or any
    /// other type throws. Only one attempt may run at a time, and none after success.
    /// </summary>
    public AuthenticationResult ExecuteRequest(string userName, string methodName, string methodData) {
        if (userName == null) {
            throw new ArgumentNullException(StringLookup.GetString(25719));
        }
        if (methodName == null) {
            throw new ArgumentNullException(StringLookup.GetString(15709));
        }
        if (methodData == null) {
            throw new ArgumentNullException(StringLookup.GetString(15697));
        }
        try {
            lock (syncRoot) {
                // These checks and setting authenticating happen under one lock, so two concurrent
                // attempts cannot both start.
                if (authenticating) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(15685));
                }
                if (authenticated) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(15646));
                }
                if (connectionState != SshSessionState.Ready && connectionState != SshSessionState.Negotiating) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(10517));
                }
                authenticating = true;
            }
            try {
                RequestUserAuthService();
                Send(new UserAuthRequestMessage(StringLookup.GetString(15623), userName, methodName, methodData, encoding));
                byte[] response = ReadAuthPacket();
                switch (response[0]) {
                    case 52:
                        authenticated = true;
                        return AuthenticationResult.Success;
                    case 60:
                        throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(15672));
                    case 51:
                        AuthFailureMessage failure = new AuthFailureMessage(response, 0, response.Length, encoding);
                        if (failure.PartialSuccess) {
                            return AuthenticationResult.PartialSuccess;
                        }
                        return AuthenticationResult.Failure;
                    default:
                        throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(23795), response[0]));
                }
            } finally {
                lock (syncRoot) {
                    authenticating = false;
                }
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Login with prompting: the user name, password and keyboard-interactive answers come from
    /// AuthenticationRequesting.
    /// </summary>
    public void Login(string userName) {
        Authenticate(userName, null, null, null, true);
    }

    public void LoginWithKey(string userName, SshPrivateKey privateKey) {
        if (userName == null) {
            throw new ArgumentNullException(StringLookup.GetString(25719));
        }
        if (privateKey == null) {
            throw new ArgumentNullException(StringLookup.GetString(15854));
        }
        Authenticate(userName, null, privateKey, null, false);
    }

    public void LoginWithPassword(string userName, string password) {
        if (userName == null) {
            throw new ArgumentNullException(StringLookup.GetString(25719));
        }
        if (password == null) {
            throw new ArgumentNullException(StringLookup.GetString(25626));
        }
        Authenticate(userName, password, null, null, false);
    }

    public void LoginWithPasswordOrKey(string userName, string password, SshPrivateKey privateKey) {
        if (userName == null) {
            throw new ArgumentNullException(StringLookup.GetString(25719));
        }
        if (password == null && privateKey == null) {
            throw new ArgumentException(StringLookup.GetString(15843));
        }
        Authenticate(userName, password, privateKey, null, false);
    }

    /// <summary>
    /// The empty user name is replaced in Authenticate by the credentials' account name or user
    /// name, or by the current Windows user.
    /// </summary>
    public void LoginInteractive(GssapiCredential credentials) {
        if (credentials == null) {
            throw new ArgumentNullException(StringLookup.GetString(15793));
        }
        Authenticate("", null, null, credentials, false);
    }

    /// <summary>
    /// Requests the authentication service once per session and waits for the accept, which
    /// DispatchTransportPacket queues as a transport packet.
    /// </summary>
    private void RequestUserAuthService() {
        if (serviceAccepted) {
            return;
        }
        SendPacket(new ServiceRequestMessage(StringLookup.GetString(15781)), false);
        byte[] response = ReadPacket(PacketQueue.Transport);
        new ServiceAcceptMessage(response, 0, response.Length, encoding);
        serviceAccepted = true;
    }

    /// <summary>
    /// Types 64 and 65 can arrive in the middle of GSSAPI authentication; they are parsed and
    /// logged, and true tells the caller to read the next packet.
    /// </summary>
    private bool HandleAuthSideMessage(byte[] packet) {
        switch (packet[0]) {
            case 64:
                ChannelOpenMessage message = new ChannelOpenMessage(packet, 0, packet.Length, encoding);
                LogFormat(LogLevel.Debug, StringLookup.GetString(15960), message.ChannelType);
                return true;
            case 65:
                ExtensionDataMessage extension = new ExtensionDataMessage(packet, 0, packet.Length);
                byte[] data = extension.Data;
                LogBytes(LogLevel.Debug, StringLookup.GetString(15982), data, 0, data.Length);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// GSSAPI through SSPI. Offers the credential's mechanisms, reads the one the server picks
    /// (type 60), builds a security context for it, exchanges tokens (type 61) until the context is
    /// complete, then signs the session data and sends the signature. Success (52) is accepted only
    /// after completion; failure (51) or anything out of place throws.
    /// </summary>
    private void AuthenticateGssapi(string targetHost, string userName, GssapiCredential credentials) {
        if (CoreUtilities.IsCompactPlatform) {
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(15882));
        }
        string[] mechanisms = credentials.GetMechanisms();
        if (mechanisms.Length == 0) {
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(16077));
        }
        LogFormat(LogLevel.Debug, StringLookup.GetString(16023), string.Join(StringLookup.GetString(27109), mechanisms));
        SendPacket(UserAuthRequestMessage.CreateWithAlgorithms(StringLookup.GetString(15623), userName, mechanisms), false);
        byte[] response;
        do {
            response = ReadAuthPacket();
        } while (HandleAuthSideMessage(response));
        string mechanism;
        switch (response[0]) {
            case 60:
                ObjectIdentifierMessage identifier = new ObjectIdentifierMessage(response, 0, response.Length, encoding);
                mechanism = identifier.Identifier.Value;
                break;
            case 51:
                new AuthFailureMessage(response, 0, response.Length, encoding);
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(16216));
            default:
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(23795), response[0]));
        }
        LogFormat(LogLevel.Debug, StringLookup.GetString(16051), mechanism);
        SspiContext context = null;
        try {
            TraceFlags flags = TraceFlags.Confidentiality | TraceFlags.Integrity;
            // Two mechanisms are supported. The second uses a target name made of a prefix plus
            // the host and asks for mutual authentication, plus delegation when the credentials
            // allow it.
            if (mechanism == StringLookup.GetString(23356)) {
                context = new SspiContext(StringLookup.GetString(29696), Trace2.Native, targetHost, flags, credentials.UserName, credentials.Password, credentials.Domain);
            } else if (mechanism == StringLookup.GetString(23333)) {
                flags |= TraceFlags.MutualAuth;
                if (credentials.AllowDelegation) {
                    flags |= TraceFlags.Delegate;
                }
                context = new SspiContext(StringLookup.GetString(29745), Trace2.Native, StringLookup.GetString(16235) + targetHost, flags, credentials.UserName, credentials.Password, credentials.Domain);
            } else {
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(23504));
            }
            byte[] token = null;
            while (true) {
                bool complete = false;
                byte[] output = context.GetNextToken(token, out complete);
                // Empty tokens are not sent; the next reply is read anyway.
                if (output.Length > 0) {
                    Send(new AuthDataMessage(output));
                }
                // The signed data is the session id, byte 50, user name, service name and method
                // name, which ties the signature to this request and this session.
                if (complete) {
                    EncodedMemoryStream stream = new EncodedMemoryStream(encoding);
                    SerializableBase.WriteBytes(stream, sessionId, false);
                    SerializableBase.WriteByte2(stream, 50);
                    SerializableBase.WriteString(stream, userName);
                    SerializableBase.WriteString(stream, StringLookup.GetString(15623));
                    SerializableBase.WriteString(stream, StringLookup.GetString(21062));
                    output = context.SignMessage(stream.ToArray());
                    Send(new BinaryPayloadMessage(output));
                }
                try {
                    do {
                        response = ReadAuthPacket();
                    } while (HandleAuthSideMessage(response));
                } catch (SshException ex) {
                    // A failure while reading after completion is reported with the
                    // authentication-failed message rather than the raw error.
                    if (complete && ex.Status == SshExceptionStatus.OperationFailure) {
                        throw new SshException(SshDisconnectReason.ByApplication, StringLookup.GetString(16229));
                    }
                    throw;
                }
                byte kind = response[0];
                if (kind == 51) {
                    new AuthFailureMessage(response, 0, response.Length, encoding);
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(16229));
                }
                if (kind == 52) {
                    if (complete) {
                        return;
                    }
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(22150), response[0]));
                }
                if (kind != 61) {
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(23795), response[0]));
                }
                // A further token after the context is complete is unexpected.
                if (complete) {
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(22150), response[0]));
                }
                AuthDataMessage data = new AuthDataMessage(response, 0, response.Length, encoding);
                token = data.Data;
            }
        } catch (NativeErrorException ex) {
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, ex.Message, ex);
        } finally {
            if (context != null) {
                context.Dispose();
            }
        }
    }

    /// <summary>
    /// Tries password authentication, asking AuthenticationRequesting for the password when none
    /// was given. Returns true on success, false when another attempt makes sense, and throws
    /// otherwise. beforePublicKey marks an attempt made ahead of a public key, where false means
    /// the server wants the key next.
    /// </summary>
    private bool AuthenticatePassword(string userName, string password, bool beforePublicKey) {
        if (password == null) {
            SshAuthenticationRequestItemCollection items = RequestAuthentication(LogCategory, StringLookup.GetString(16135), new string[] { StringLookup.GetString(16179) }, new bool[1]);
            password = items[0].Response;
        }
        LogFormat(LogLevel.Debug, StringLookup.GetString(16169), userName);
        SendPacket(new UserAuthRequestMessage(StringLookup.GetString(15623), userName, password, encoding), false);
        byte[] response = ReadAuthPacket();
        switch (response[0]) {
            case 52:
                authenticated = true;
                LogName = userName;
                return true;
            case 51:
                AuthFailureMessage failure = new AuthFailureMessage(response, 0, response.Length, encoding);
                string[] methods = failure.AllowedMethods;
                if (failure.PartialSuccess) {
                    LogMessage(LogLevel.Debug, StringLookup.GetString(16383));
                }
                // Before the key, only a partial success listing publickey returns false; a plain
                // failure or a partial success without publickey throws.
                if (beforePublicKey) {
                    if (!failure.PartialSuccess) {
                        throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(16361));
                    }
                    if (Array.IndexOf(methods, StringLookup.GetString(21089), 0, methods.Length) >= 0) {
                        return false;
                    }
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(16314), string.Join(StringLookup.GetString(14358), methods)));
                }
                if (failure.PartialSuccess) {
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(16314), string.Join(StringLookup.GetString(14358), methods)));
                }
                // A plain failure still listing password returns false so the caller can fall
                // back; otherwise the allowed methods go into the error.
                if (Array.IndexOf(methods, StringLookup.GetString(25626), 0, methods.Length) >= 0) {
                    return false;
                }
                if (methods.Length == 0) {
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14356));
                }
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14356) + StringUtilities.Format(StringLookup.GetString(14373), string.Join(StringLookup.GetString(14358), methods)));
            // Type 60 here means the server asks for a password change, reported as
            // PasswordChangeRequired.
            case 60:
                throw new SshException(SshExceptionStatus.PasswordChangeRequired, StringLookup.GetString(14537));
            default:
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(23795), response[0]));
        }
    }

    /// <summary>
    /// Keyboard-interactive loop: each info request (60) is answered with the given password once
    /// when it has one prompt that looks like a password prompt, else with answers from
    /// AuthenticationRequesting, or with an empty reply when it has no prompts. Success returns
    /// true. Failure throws, except that with beforePublicKey a partial success listing publickey
    /// returns false.
    /// </summary>
    private bool AuthenticateKeyboardInteractive(string userName, string password, bool beforePublicKey) {
        LogFormat(LogLevel.Debug, StringLookup.GetString(14560), userName);
        SendPacket(new UserAuthRequestMessage(StringLookup.GetString(15623), userName, new string[0]), false);
        int rounds = 0;
        bool answeredByUser = false;
        bool passwordSent = false;
        byte[] response;
        while (true) {
            response = ReadAuthPacket();
            if (response[0] == 51) {
                break;
            }
            if (response[0] == 52) {
                authenticated = true;
                LogName = userName;
                return true;
            }
            if (response[0] != 60) {
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(22150), response[0]));
            }
            rounds++;
            KeyboardInteractiveInfoRequestMessage request = new KeyboardInteractiveInfoRequestMessage(response, 0, response.Length, encoding);
            InfoResponseMessage reply = null;
            bool isPasswordPrompt = false;
            if (request.Prompts.Length > 0) {
                string prompt = request.Prompts[0];
                // A prompt counts as asking for the password when it contains one substring,
                // ignoring case, or starts with a fixed prefix followed by the user name.
                isPasswordPrompt = prompt.IndexOf(StringLookup.GetString(14515), StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isPasswordPrompt) {
                    isPasswordPrompt = prompt.StartsWith(StringLookup.GetString(14506) + userName, StringComparison.Ordinal);
                }
            }
            // The stored password is sent at most once, so a repeated prompt after a wrong
            // password goes to the event handler instead.
            if (password != null && !passwordSent && request.Prompts.Length == 1 && isPasswordPrompt) {
                passwordSent = true;
                reply = new InfoResponseMessage(new string[] { password });
            }
            if (reply == null) {
                SshAuthenticationRequestItemCollection items = RequestAuthentication(request.Name, request.Instruction, request.Prompts, request.Echo);
                if (items.Count > 0) {
                    answeredByUser = true;
                    reply = new InfoResponseMessage(items.GetResponses());
                }
            }
            if (reply == null && request.Prompts.Length == 0) {
                reply = new InfoResponseMessage(new string[0]);
            }
            if (reply == null) {
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(14684), string.Join(StringLookup.GetString(14358), request.Prompts), rounds));
            }
            SendPacket(reply, false);
        }
        AuthFailureMessage failure = new AuthFailureMessage(response, 0, response.Length, encoding);
        string[] methods = failure.AllowedMethods;
        if (failure.PartialSuccess) {
            LogMessage(LogLevel.Debug, StringLookup.GetString(16383));
        }
        bool keyboardAllowed = Array.IndexOf(methods, StringLookup.GetString(21110), 0, methods.Length) >= 0;
        // After at least one round, a failure still listing keyboard-interactive means the answers
        // were refused, and the message depends on whether only the stored password was sent. With
        // no rounds, the server refused before asking anything.
        if (rounds > 0) {
            if (keyboardAllowed) {
                if (answeredByUser || !passwordSent) {
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14631));
                }
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(16361));
            }
            if (failure.PartialSuccess) {
                if (beforePublicKey && Array.IndexOf(methods, StringLookup.GetString(21089), 0, methods.Length) >= 0) {
                    return false;
                }
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(16314), string.Join(StringLookup.GetString(14358), methods)));
            }
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14838));
        }
        if (failure.PartialSuccess) {
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(16314), string.Join(StringLookup.GetString(14358), methods)));
        }
        if (keyboardAllowed) {
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14723));
        }
        if (methods.Length == 0) {
            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14356));
        }
        throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14356) + StringUtilities.Format(StringLookup.GetString(14373), string.Join(StringLookup.GetString(14358), methods)));
    }

    /// <summary>
    /// Drives the full login. Checks the private key's signature algorithm and size, marks the
    /// attempt as running, derives a GSSAPI user name if needed, and sends a request with no method
    /// to learn the allowed ones. Methods then run in order: GSSAPI when credentials are given,
    /// public key (optionally after a password-based method), then password and
    /// keyboard-interactive as options and the server allow.
    /// </summary>
    private void Authenticate(string userName, string password, SshPrivateKey privateKey, GssapiCredential credentials, bool prompt) {
        try {
            string targetHost = null;
            string signatureAlgorithm;
            if (privateKey == null) {
                signatureAlgorithm = null;
            } else {
                // The signature algorithm has to fit one the server listed for host keys; no match
                // throws before anything is sent.
                signatureAlgorithm = settings.GetSignatureAlgorithmName(privateKey, ServerInfo.ServerHostKeyAlgorithms);
                if (signatureAlgorithm == null) {
                    throw new InvalidOperationException(StringLookup.GetString(14930));
                }
                // Same size rule as for host keys: RSA keys below settings.SendBufferSize are
                // refused.
                if (privateKey.KeyAlgorithm == SshHostKeyAlgorithm.RSA) {
                    int keySize = privateKey.KeySize;
                    int minimumKeySize = settings.SendBufferSize;
                    if (keySize < minimumKeySize) {
                        throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(15435), StringLookup.GetString(14950), keySize, minimumKeySize));
                    }
                }
            }
            lock (syncRoot) {
                if (authenticating) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(15685));
                }
                if (authenticated) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(15646));
                }
                if (connectionState != SshSessionState.Ready && connectionState != SshSessionState.Negotiating) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(10517));
                }
                if (credentials != null) {
                    targetHost = credentials.TargetHost;
                    if (targetHost == null) {
                        targetHost = serverHostName;
                    }
                    if (targetHost == null) {
                        throw new InvalidOperationException(StringLookup.GetString(14879));
                    }
                    if (string.IsNullOrEmpty(credentials.AccountName)) {
                        userName = credentials.UserName;
                    } else {
                        userName = credentials.AccountName;
                    }
                    if (userName == null || userName.Length == 0) {
                        userName = WindowsIdentity.GetCurrent().Name;
                        int separator = userName.IndexOf('\\');
                        if (separator >= 0) {
                            userName = userName.Substring(separator + 1);
                        }
                    }
                    // No password is used together with GSSAPI credentials.
                    password = null;
                }
                authenticating = true;
            }
            // With prompting and no user name, the name is asked for with echo on.
            if (userName == null && prompt) {
                SshAuthenticationRequestItemCollection items = RequestAuthentication(LogCategory, StringLookup.GetString(14900), new string[] { StringLookup.GetString(15071) }, new bool[] { true });
                userName = items[0].Response;
            }
            try {
                RequestUserAuthService();
                string[] methods = null;
                // The request without a method normally fails with the list of allowed methods; a
                // server that accepts it ends authentication at once.
                SendPacket(new UserAuthRequestMessage(StringLookup.GetString(15623), userName), false);
                while (methods == null) {
                    byte[] response = ReadAuthPacket();
                    switch (response[0]) {
                        case 51:
                            AuthFailureMessage failure = new AuthFailureMessage(response, 0, response.Length, encoding);
                            methods = failure.AllowedMethods;
                            if (methods.Length > 0) {
                                LogFormat(LogLevel.Debug, StringLookup.GetString(15061), userName, string.Join(StringLookup.GetString(27109), methods));
                            } else {
                                LogFormat(LogLevel.Debug, StringLookup.GetString(15078), userName);
                            }
                            break;
                        case 52:
                            authenticated = true;
                            LogName = userName;
                            return;
                        default:
                            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(23795), response[0]));
                    }
                }
                // Each method needs both the server's offer and the matching flag in the client's
                // AuthenticationMethods.
                AuthFlags allowed = settings.AuthenticationMethods;
                bool usePublicKey = Array.IndexOf(methods, StringLookup.GetString(21089), 0, methods.Length) >= 0 && (allowed & AuthFlags.PublicKey) != 0;
                bool usePassword = Array.IndexOf(methods, StringLookup.GetString(25626), 0, methods.Length) >= 0 && (allowed & AuthFlags.Password) != 0;
                bool useKeyboard = Array.IndexOf(methods, StringLookup.GetString(21110), 0, methods.Length) >= 0 && (allowed & AuthFlags.KeyboardInteractive) != 0;
                bool useGssapi = Array.IndexOf(methods, StringLookup.GetString(21062), 0, methods.Length) >= 0 && (allowed & AuthFlags.Gssapi) != 0;
                if (credentials != null && useGssapi) {
                    AuthenticateGssapi(targetHost, userName, credentials);
                    authenticated = true;
                    LogName = userName;
                    return;
                }
                if (privateKey != null && usePublicKey) {
                    // With PreferPasswordAuthentication and a password or prompting,
                    // keyboard-interactive or password is tried first; it returns false only on a
                    // partial success that asks for the key, which then follows.
                    if ((password != null || prompt) && (options & SshOptions.PreferPasswordAuthentication) != 0) {
                        if (useKeyboard && (options & SshOptions.PreferKeyboardInteractive) != 0) {
                            if (AuthenticateKeyboardInteractive(userName, password, true)) {
                                authenticated = true;
                                LogName = userName;
                                return;
                            }
                        } else if (usePassword && AuthenticatePassword(userName, password, true)) {
                            authenticated = true;
                            LogName = userName;
                            return;
                        }
                    }
                    // By default the request already carries a signature; servers matching
                    // RequiresPublicKeyQuery, or the QueryPublicKeyFirst option, get an unsigned
                    // query first.
                    bool signFirst = true;
                    if (RequiresPublicKeyQuery()) {
                        signFirst = false;
                    } else if ((options & SshOptions.QueryPublicKeyFirst) != 0) {
                        signFirst = false;
                    }
                    // SHA-2 signatures are used for RSA keys only when UseSha2RsaSignatures is
                    // set.
                    bool useSha2 = privateKey.KeyAlgorithm == SshHostKeyAlgorithm.RSA && (options & SshOptions.UseSha2RsaSignatures) != 0;
                    LogFormat(LogLevel.Debug, StringLookup.GetString(14976), userName);
                    SendPacket(new UserAuthRequestMessage(StringLookup.GetString(15623), userName, sessionId, privateKey, signatureAlgorithm, signFirst, useSha2), false);
                    byte[] response = ReadAuthPacket();
                    // Type 60 here means the server accepts the key, and a signed request follows.
                    // When the first request was already signed, that reply is logged and handled
                    // the same way.
                    if (response[0] == 60) {
                        if (signFirst) {
                            LogMessage(LogLevel.Debug, StringLookup.GetString(15188));
                        }
                        SendPacket(new UserAuthRequestMessage(StringLookup.GetString(15623), userName, sessionId, privateKey, signatureAlgorithm, true, useSha2), false);
                        response = ReadAuthPacket();
                    }
                    switch (response[0]) {
                        case 52:
                            authenticated = true;
                            LogName = userName;
                            return;
                        // A partial success after the key continues with password or
                        // keyboard-interactive, which need a password or prompting and must be
                        // listed by the server in this reply.
                        case 51:
                            AuthFailureMessage failure = new AuthFailureMessage(response, 0, response.Length, encoding);
                            if (!failure.PartialSuccess) {
                                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(15200));
                            }
                            LogMessage(LogLevel.Debug, StringLookup.GetString(16383));
                            usePassword = Array.IndexOf(failure.AllowedMethods, StringLookup.GetString(25626), 0, failure.AllowedMethods.Length) >= 0;
                            useKeyboard = Array.IndexOf(failure.AllowedMethods, StringLookup.GetString(21110), 0, failure.AllowedMethods.Length) >= 0;
                            if (password == null && !prompt || !usePassword && !useKeyboard) {
                                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(16314), string.Join(StringLookup.GetString(14358), failure.AllowedMethods)));
                            }
                            break;
                        default:
                            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(23795), response[0]));
                    }
                }
                // Password-based methods run only with a password or prompting.
                // PreferKeyboardInteractive puts keyboard-interactive first; otherwise password
                // goes first, and a rejected password falls back to keyboard-interactive only for
                // servers flagged by passwordFallbackAllowed.
                if (password != null || prompt) {
                    if (useKeyboard && (options & SshOptions.PreferKeyboardInteractive) != 0) {
                        // With beforePublicKey false it either returns true or throws, so the
                        // result needs no check.
                        AuthenticateKeyboardInteractive(userName, password, false);
                        return;
                    }
                    if (usePassword) {
                        if (AuthenticatePassword(userName, password, false)) {
                            return;
                        }
                        if (useKeyboard && passwordFallbackAllowed) {
                            LogMessage(LogLevel.Info, StringLookup.GetString(15339));
                        } else {
                            throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(16361));
                        }
                    }
                    if (useKeyboard && (options & SshOptions.PreferKeyboardInteractive) == 0) {
                        AuthenticateKeyboardInteractive(userName, password, false);
                        return;
                    }
                }
                // Nothing usable was left: the error lists the server's allowed methods, or says
                // none were offered.
                if (methods.Length == 0) {
                    throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringLookup.GetString(14356));
                }
                throw new SshException(SshDisconnectReason.AuthCancelledByUser, StringUtilities.Format(StringLookup.GetString(15282), string.Join(StringLookup.GetString(14358), methods)));
            } finally {
                // authenticating is cleared on every exit, errors included.
                lock (syncRoot) {
                    authenticating = false;
                }
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Removes the channel so its id can be reused, and remembers it so DispatchPacket can drop
    /// late messages for it.
    /// </summary>
    internal void ReleaseChannel(ChannelSession channel) {
        lock (channels.SyncRoot) {
            channels.Remove(channel.LocalChannelId);
            lastClosedChannel = channel;
        }
    }

    /// <summary>
    /// Predicate for WaitForResultCore: returns true with a result when the wait is over.
    /// </summary>
    internal delegate bool WaitPredicate<TResult, TState>(out TResult result, TState argument);

    /// <summary>
    /// When ThrowOnClosed or ThrowOnTimeout is set, WaitForResultCore returns closedValue or
    /// timeoutValue instead of throwing, as its checks show.
    /// </summary>
    [Flags]
    internal enum WaitOptions {
        None = 0x0,
        ThrowOnClosed = 0x1,
        ThrowOnTimeout = 0x2,
        Close = ThrowOnClosed,
        Receive = ThrowOnClosed | ThrowOnTimeout
    }

    /// <summary>
    /// Done once the request is marked completed; the result is its Response, and callers treat
    /// null as a refused request.
    /// </summary>
    private bool TryGetGlobalResult(out object[] result, PendingGlobalRequest request) {
        result = null;
        if (!request.IsCompleted) {
            return false;
        }
        result = request.Response;
        return true;
    }

    /// <summary>
    /// Enqueues and sends under the same lock so the queue order equals the send order, which
    /// DispatchPacket relies on to pair replies. Waits up to the session timeout.
    /// </summary>
    private object[] SendGlobalRequest(GlobalRequestMessage request, GlobalRequestReplyMode mode) {
        PendingGlobalRequest pending = new PendingGlobalRequest(request, mode);
        lock (globalRequests.SyncRoot) {
            globalRequests.Enqueue(pending);
            Send(request);
        }
        object[] result = WaitForResult<object[], PendingGlobalRequest>(new WaitPredicate<object[], PendingGlobalRequest>(TryGetGlobalResult), pending);
        return result;
    }

    /// <summary>
    /// Carries a server KEXINIT to a pool thread; an error from the rekey is stored in
    /// receiveException, where waiting callers see it through CheckConnection.
    /// </summary>
    private sealed class PendingPacket {
        public byte[] Payload;

        public SshSession2 Owner;

        public void ProcessPending(object state) {
            try {
                Owner.NegotiateKeys(Payload);
            } catch (Exception ex) {
                Owner.receiveException = ex;
                Owner.LogFormat(LogLevel.Error, StringLookup.GetString(1528), ex);
            }
        }
    }

    /// <summary>
    /// Shares the payload length and the session with callbacks created in DispatchPacket.
    /// </summary>
    private sealed class ForwardingState {
        public SshSession2 Owner;

        public int Length;
    }

    private sealed class ChannelHolder {
        public ChannelSession Channel;
    }

    private sealed class ForwardingHandlerHolder {
        public EventHandler<ForwardingRequestEventArgs> Handler;
    }

    /// <summary>
    /// Runs the ForwardingRequested handler on a pool thread; a throwing handler is recorded in
    /// receiveException, so waiting callers then fail.
    /// </summary>
    private sealed class ForwardingDispatch {
        public ForwardingHandlerHolder HandlerHolder;

        public ChannelHolder ChannelHolder;

        public ForwardingState State;

        public ForwardingRequestEventArgs Args;

        public void InvokeForwardingEvent(object state) {
            try {
                HandlerHolder.Handler.Invoke(State.Owner, Args);
            } catch (Exception ex) {
                State.Owner.receiveException = ex;
                State.Owner.LogFormat(LogLevel.Error, StringLookup.GetString(1418), ex);
            }
        }
    }

    private sealed class ChannelDispatch {
        public ChannelHolder Holder;

        public ForwardingState State;

        public byte[] Data;

        /// <summary>
        /// Delayed delivery of a channel close: takes the waiters lock like ProcessNextPacket,
        /// hands the saved copy to the channel and wakes waiters.
        /// </summary>
        public void CompleteForwardingPacket() {
            bool lockTaken = false;
            try {
                Monitor.Enter(State.Owner.waiters, ref lockTaken);
                Holder.Channel.HandleIncoming(Data, 0, State.Length);
                State.Owner.SignalWaiters();
            } finally {
                if (lockTaken) {
                    Monitor.Exit(State.Owner.waiters);
                }
            }
        }
    }

    /// <summary>
    /// The first channel on an empty table gets id 0; later ones get a random id masked to 31 bits
    /// and redrawn until unused, so random bytes FF FF FF FF give 0x7FFFFFFF. The maximum packet
    /// size comes from the settings for this server version.
    /// </summary>
    private ChannelSession CreateChannel(SshChannelType type, int windowSize) {
        lock (channels.SyncRoot) {
            uint channelId;
            if (channels.Count == 0) {
                channelId = 0u;
            } else {
                byte[] array = new byte[4];
                do {
                    ByteUtils.FillRandom(array, 0, array.Length);
                    channelId = BitConverter.ToUInt32(array, 0);
                    channelId &= 2147483647u;
                } while (channels.ContainsKey(channelId));
            }
            ChannelSession channel = new ChannelSession(this, channelId, type, windowSize, settings.GetMaxPacketSizeFor(serverVersion), encoding);
            channels.Add(channelId, channel);
            return channel;
        }
    }

    /// <summary>
    /// A closed session ends the wait with null; otherwise the wait continues while the channel is
    /// still Opening.
    /// </summary>
    private bool TryGetOpenedChannel(out ChannelSession result, ChannelSession channel) {
        if (connectionState == SshSessionState.Closed) {
            result = null;
            return true;
        }
        if (channel.State != ChannelStatus.Opening) {
            result = channel;
            return true;
        }
        result = null;
        return false;
    }

    /// <summary>
    /// Creates the local channel, sends the open request and waits for the channel to leave
    /// Opening. A null result means the session closed; a CloseException set on the channel is
    /// rethrown.
    /// </summary>
    private ChannelSession OpenChannel(SshChannelType type, int windowSize, params object[] args) {
        try {
            lock (syncRoot) {
                if (connectionState != SshSessionState.Ready && connectionState != SshSessionState.Negotiating) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(10517));
                }
            }
            ChannelSession channel = CreateChannel(type, windowSize);
            // Maximum packet size is the window minus 2048 but at least 16384: a 131072 window
            // gives 129024, a 10000 window gives 16384.
            int packetSize = Math.Max(16384, windowSize - 2048);
            ChannelOpenRequestMessage request = new ChannelOpenRequestMessage(channel, packetSize, args);
            LogFormat(LogLevel.Debug, StringLookup.GetString(1128), request.ChannelType, request.InitialWindowSize, request.MaximumPacketSize);
            Send(request);
            channel = WaitForResult<ChannelSession, ChannelSession>(new WaitPredicate<ChannelSession, ChannelSession>(TryGetOpenedChannel), channel);
            if (channel == null) {
                throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1056));
            }
            if (channel.CloseException != null) {
                throw channel.CloseException;
            }
            return channel;
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Only the session type is accepted here; TCP channels go through the direct methods.
    /// </summary>
    public ChannelSession OpenSession(SshChannelType type, int windowSize) {
        if (type != SshChannelType.Session) {
            throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1224));
        }
        return OpenChannel(type, windowSize);
    }

    public ChannelSession OpenDefaultSession() {
        return OpenChannel(SshChannelType.Session, 131072);
    }

    public ChannelSession OpenDirectChannel(IPEndPoint endPoint) {
        return OpenChannel(SshChannelType.DirectTcpip, 131072, endPoint.Address.ToString(), endPoint.Port);
    }

    public ChannelSession OpenTcpChannel(string host, int port) {
        return OpenChannel(SshChannelType.DirectTcpip, 131072, host, port);
    }

    /// <summary>
    /// Sends an ignore message as key-exchange traffic, so it is not held back while Negotiating.
    /// </summary>
    public void SendKeepAlive() {
        IgnoreMessage message = new IgnoreMessage((byte[])null);
        SendPacket(message, true);
    }

    /// <summary>
    /// Asks the server to listen on address and port and returns the registered handle. Port 0 on
    /// non-legacy servers lets the server choose and report the port; on legacy servers the client
    /// picks ports itself. The handle is created by DispatchPacket when the success reply arrives,
    /// so finding none here means the request did not succeed.
    /// </summary>
    public SshForwardingHandle CreateForwarding(string address, int port) {
        if (address == null) {
            throw new ArgumentNullException(StringLookup.GetString(17051));
        }
        if (port < 0 || port > 65535) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(29679), port, StringLookup.GetString(29674));
        }
        try {
            if (port != 0) {
                lock (forwardings) {
                    if (forwardings.ContainsKey(port)) {
                        throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1180));
                    }
                }
            }
            // Seeded once from the tick count; later legacy requests continue from where the last
            // one stopped.
            if (nextForwardPort == 0) {
                nextForwardPort = Environment.TickCount % 3000;
            }
            // Tries up to 16 candidate ports from 50000 upward, stepping the offset by 7 modulo
            // 9997: offset 120 tries 50120, then 50127. Ports already registered locally are
            // skipped without using up an attempt, up to 1024 such skips.
            if (port == 0 && legacyServer) {
                int collisions = 0;
                for (int i = 0; i < 16; i++) {
                    if (collisions >= 1024) {
                        break;
                    }
                    int candidate = nextForwardPort + 50000;
                    nextForwardPort = (nextForwardPort + 7) % 9997;
                    lock (forwardings) {
                        if (forwardings.ContainsKey(candidate)) {
                            i--;
                            collisions++;
                            continue;
                        }
                    }
                    GlobalRequestMessage request = new GlobalRequestMessage(StringLookup.GetString(21015), true, address, candidate);
                    if (SendGlobalRequest(request, GlobalRequestReplyMode.PortInRequest) != null) {
                        port = candidate;
                        break;
                    }
                }
                if (port == 0) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1203));
                }
            } else {
                GlobalRequestMessage request = new GlobalRequestMessage(StringLookup.GetString(21015), true, address, port);
                GlobalRequestReplyMode mode = ((port == 0) ? GlobalRequestReplyMode.PortInReply : GlobalRequestReplyMode.PortInRequest);
                object[] result = SendGlobalRequest(request, mode);
                if (result == null) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1203));
                }
                if (port == 0) {
                    port = (int)(uint)result[0];
                }
            }
            lock (forwardings) {
                SshForwardingHandle handle;
                forwardings.TryGetValue(port, out handle);
                if (handle == null) {
                    throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1203));
                }
                handle.Address = address;
                handle.Port = port;
                return handle;
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Throws unless this exact handle is the one registered for its port, so a stale or foreign
    /// handle cannot cancel or wait on another forwarding.
    /// </summary>
    private void CheckForwarding(SshForwardingHandle handle) {
        lock (forwardings) {
            SshForwardingHandle registered;
            forwardings.TryGetValue(handle.Port, out registered);
            if ((object)handle != registered) {
                throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1362));
            }
        }
    }

    /// <summary>
    /// Unregisters first so no new requests land on the handle, rejects requests still queued on
    /// it, then asks the server to stop listening and throws if it refuses.
    /// </summary>
    public void CancelForwarding(SshForwardingHandle handle) {
        if (handle == null) {
            throw new ArgumentNullException(StringLookup.GetString(1310));
        }
        try {
            CheckForwarding(handle);
            forwardings.Remove(handle.Port);
            ChannelOpenRequestMessage request;
            while ((request = handle.DequeueRequest()) != null) {
                ChannelOpenFailureMessage failure = new ChannelOpenFailureMessage(request.SenderChannel, 0u, "");
                Send(failure);
            }
            GlobalRequestMessage cancel = new GlobalRequestMessage(StringLookup.GetString(21001), true, handle.Address, handle.Port);
            if (SendGlobalRequest(cancel, GlobalRequestReplyMode.None) == null) {
                throw new SshException(SshExceptionStatus.OperationFailure, StringLookup.GetString(1303));
            }
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Rejects an unwanted channel open with reason code 1.
    /// </summary>
    internal void SendForwardingReply(ChannelOpenRequestMessage request) {
        ChannelOpenFailureMessage message = new ChannelOpenFailureMessage(request.SenderChannel, 1u, StringLookup.GetString(1335));
        SendPacket(message, true);
    }

    /// <summary>
    /// Creates a forwarded-tcpip channel with a 131072 window and confirms the server's open
    /// request with it.
    /// </summary>
    internal ChannelSession AcceptForwarding(ChannelOpenRequestMessage request) {
        ChannelSession channel = CreateChannel(SshChannelType.ForwardedTcpip, 131072);
        ChannelOpenConfirmationMessage message = channel.AcceptOpen(request);
        Send(message);
        return channel;
    }

    private static bool TryDequeueForwarding(out ChannelOpenRequestMessage request, SshForwardingHandle handle) {
        request = handle.DequeueRequest();
        return request != null;
    }

    /// <summary>
    /// Waits for an incoming connection on the forwarding and accepts it. A timeout returns null
    /// instead of throwing; -1 waits without limit.
    /// </summary>
    public ChannelSession WaitForForwarding(SshForwardingHandle handle, int waitMilliseconds) {
        if (handle == null) {
            throw new ArgumentNullException(StringLookup.GetString(1310));
        }
        try {
            CheckForwarding(handle);
            ChannelOpenRequestMessage request = WaitForResultCore<ChannelOpenRequestMessage, SshForwardingHandle>(new WaitPredicate<ChannelOpenRequestMessage, SshForwardingHandle>(TryDequeueForwarding), waitMilliseconds, WaitOptions.ThrowOnTimeout, handle, null, null);
            if (request == null) {
                return null;
            }
            return AcceptForwarding(request);
        } catch (Exception ex) {
            LogException(ex);
            throw;
        }
    }

    public ChannelSession WaitForAnyForwarding(SshForwardingHandle handle) {
        return WaitForForwarding(handle, -1);
    }

    /// <summary>
    /// Creates the factory on first use and returns the same instance afterwards.
    /// </summary>
    public ISocketFactory GetSocketFactory() {
        lock (syncRoot) {
            if (socketFactory == null) {
                socketFactory = new SocketFactory(this);
            }
            return socketFactory;
        }
    }

    /// <summary>
    /// Error callback for the timer that delivers delayed channel closes.
    /// </summary>
    private void LogScheduledError(Exception error) {
        LogFormat(LogLevel.Error, StringLookup.GetString(1318), error);
    }
}
