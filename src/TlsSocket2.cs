/*
 * Wraps an ISocket and, once Handshake has created a TlsHandshake, sends and receives through that
 * TLS layer. Until then, the four-argument Send and Receive, Poll and the debug-free paths go
 * straight to the inner socket. The connection field acts as the switch: methods read it once into
 * a local and branch on null, and ReleaseLayers and Close clear it again. Connect and BeginConnect
 * record the server name that Handshake later passes to TlsHandshake, so connecting comes before
 * handshaking. Debug notifications from the TLS layer flow through the NotifyDebug methods to the
 * log writer and to the deprecated TlsDebug event. Begin/End pairs run the synchronous operations
 * through CompletedTasks, while the Task-returning methods throw NotSupportedException.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Represents a class responsible for implementation of the SSL/TLS protocol.
/// </summary>
internal class TlsSocket2 : IAsyncSocket, ISocket, ITimedStream, IAsyncDataConnection, IDataConnection, IDisposable
{
    /// <summary>
    /// The wrapped transport. Connect, accept, shutdown and any I/O done without a TLS layer go to
    /// it, and its hash code identifies this socket in the log.
    /// </summary>
    private ISocket innerSocket;
    /// <summary>
    /// Set by Handshake and cleared by ReleaseLayers and Close. Readers copy it into a local before
    /// testing it, so a concurrent clear cannot turn into a null dereference between the test and
    /// the use.
    /// </summary>
    private TlsHandshake connection;
    /// <summary>
    /// Makes Close run only once. It is set on the first call and never reset.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Stays replaceable through SetSettings until its IsFrozen reports true. Handshake swaps in
    /// the result of AsReadOnly before building the TLS layer.
    /// </summary>
    private TlsSettings settings;
    private ILogWriter logWriter;
    /// <summary>
    /// Set by the Connect and BeginConnect overloads and handed to TlsHandshake by Handshake. It is
    /// null when the endpoint was not an IPEndPoint with an address.
    /// </summary>
    private string serverName;
    /// <summary>
    /// Only stored and returned through AdapterSocket.
    /// </summary>
    private TlsSocket3 adapterSocket;
    /// <summary>
    /// Assigned by SetOwnedStream. Close disposes it and drops the reference.
    /// </summary>
    private IConnection ownedStream;
    /// <summary>
    /// Backing delegate shared by the internal event, OnDebugEvent and the NotifyDebug methods.
    /// </summary>
    private EventHandler<TlsDebugEventArgs> tlsDebug;
    /// <summary>
    /// Log identifier, fixed at construction from the inner socket's hash code or this object's
    /// own.
    /// </summary>
    private int instanceId;

    #region public members

    #region events

    /// <summary>
    /// This API has been deprecated and will be removed. Use <see cref="LogWriter"/> instead.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
    public event EventHandler<TlsDebugEventArgs> TlsDebug
    {
        // Forwards to the internal event, so the obsolete public event and internal subscribers
        // share one delegate field.
        add { TlsDebugInternal += value; }
        remove { TlsDebugInternal -= value; }
    }

    /// <summary>
    /// This API has been deprecated and will be removed. Use <see cref="LogWriter"/> instead.
    /// </summary>
    internal event EventHandler<TlsDebugEventArgs> TlsDebugInternal
    {
        add
        {
            // Lock-free add: read the current delegate, combine, and store only if the field still
            // holds what was read. If another thread changed it meanwhile, CompareExchange returns
            // the newer value and the loop retries from that value.
            EventHandler<TlsDebugEventArgs> verifyEvent = tlsDebug;
            EventHandler<TlsDebugEventArgs> oldValue;
            do
            {
                oldValue = verifyEvent;
                EventHandler<TlsDebugEventArgs> newValue = (EventHandler<TlsDebugEventArgs>)Delegate.Combine(oldValue, value);
                verifyEvent = Interlocked.CompareExchange(ref tlsDebug, newValue, oldValue);
            } while (verifyEvent != oldValue);
        }
        remove
        {
            // Same compare-and-swap retry as add. Delegate.Remove returns the list unchanged when
            // the handler is not in it, so removing an unknown handler still ends the loop.
            EventHandler<TlsDebugEventArgs> verifyEvent = tlsDebug;
            EventHandler<TlsDebugEventArgs> oldValue;
            do
            {
                oldValue = verifyEvent;
                EventHandler<TlsDebugEventArgs> newValue = (EventHandler<TlsDebugEventArgs>)Delegate.Remove(oldValue, value);
                verifyEvent = Interlocked.CompareExchange(ref tlsDebug, newValue, oldValue);
            } while (verifyEvent != oldValue);
        }
    }

    #endregion

    #region properties

    /// <summary>
    /// Gets the underlying <see cref="Socket"/>.
    /// </summary>
    public Socket Socket
    {
        // Reads the inner socket's handle through SocketExtensions and falls back to null through
        // ValueOr.
        get { return SocketExtensions.GetSocketInfo(innerSocket).Handle.ValueOr(null); }
    }

    /// <summary>
    /// Available, BeginConnect, EndConnect and the accept and disconnect methods need the inner
    /// socket to implement IAsyncSocket. When it does not, they get NotSupportedException from
    /// here.
    /// </summary>
    private IAsyncSocket GetAsyncSocket()
    {
        IAsyncSocket asyncSocket = innerSocket as IAsyncSocket;
        if (asyncSocket == null)
        {
            throw new NotSupportedException(StringLookup.GetString(525));
        }
        return asyncSocket;
    }

    /// <summary>
    /// Gets or sets the timeout associated with Read and Write operations.
    /// </summary>
    /// <value>
    /// The time-out value, in milliseconds. The default value is <B>60,000</B> milliseconds (one minute).
    /// Zero or -1 means infinite; values below 1000 are raised to 1000.
    /// </value>
    public int Timeout
    {
        // An infinite timeout is stored internally as int.MaxValue and reported as -1.
        get { return timeout == int.MaxValue ? -1 : timeout; }
        set
        {
            // Anything below -1 is rejected. Then -1 or 0 become int.MaxValue, 500 is raised to
            // 1000, and 5000 is kept as is.
            if (value < -1)
            {
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(16654));
            }
            if (value < 1)
            {
                value = int.MaxValue;
            }
            else
            {
                if (value < 1000)
                {
                    value = 1000;
                }
            }
            // The value is pushed to both the inner socket and any live TLS layer, so a change
            // takes effect mid-connection. Handshake also copies it into a new layer.
            timeout = value;
            ISocket socket = innerSocket;
            if (socket != null)
            {
                socket.Timeout = timeout;
            }
            TlsHandshake tls = connection;
            if (tls != null)
            {
                tls.ReadTimeout = timeout;
            }
        }
    }

    public EndPoint LocalEndPoint
    {
        get { return innerSocket.LocalEndPoint; }
    }

    public EndPoint RemoteEndPoint
    {
        get { return innerSocket.RemoteEndPoint; }
    }

    #region advanced 

    /// <summary>
    /// Gets the information about lower-level connection.
    /// </summary>
    public ConnectionEndPoints EndPoints
    {
        // Builds a new ConnectionEndPoints from the inner socket on each read.
        get { return new ConnectionEndPoints(innerSocket); }
    }

    public bool IsConnected
    {
        get
        {
            TlsHandshake tls = connection;
            if (tls != null)
            {
                return tls.HasBufferedData;
            }
            // Without a TLS layer this reports the inner socket's own connectivity.
            return innerSocket.IsConnected;
        }
    }

    /// <summary>
    /// Gets the size of the data that can be read.
    /// </summary>
    public int Available
    {
        get
        {
            // Fetched before anything else, so this property throws when the inner socket is not
            // asynchronous, even with a TLS layer present.
            IAsyncSocket asyncSocket = GetAsyncSocket();
            for (;;)
            {
                TlsHandshake tls = connection;
                if (tls != null)
                {
                    // Returns decrypted bytes already buffered. If there are none but a whole
                    // record is buffered, it processes that record and checks again. A record may
                    // carry no application data, which is why this loops. It returns 0 without
                    // touching the network once nothing is buffered.
                    int available = tls.BufferedApplicationDataLength;
                    if (available > 0)
                    {
                        return available;
                    }
                    if (!tls.HasBufferedRecord)
                    {
                        return 0;
                    }
                    tls.ReceiveRecord();
                }
                else
                {
                    return asyncSocket.Available;
                }
            }
        }
    }

    public SocketState GetState()
    {
        // An open inner socket is Open. Otherwise, with a TLS layer, data already received but not
        // yet read keeps the state Open until it is drained.
        SocketState state = ProxyResolver.ResolveStatus(innerSocket);
        if (state == SocketState.Open)
        {
            return SocketState.Open;
        }
        TlsHandshake tls = connection;
        if (tls == null)
        {
            return SocketState.Closed;
        }
        if (tls.HasBufferedRecord)
        {
            return SocketState.Open;
        }
        if (tls.BufferedApplicationDataLength > 0)
        {
            return SocketState.Open;
        }
        return SocketState.Closed;
    }

    /// <summary>
    /// Determines the status of the underlying stream, taking buffered data into account.
    /// </summary>
    public bool Poll(int microSeconds, SelectMode mode)
    {
        // With a TLS layer, readiness means decrypted data or a closed TLS state, not merely raw
        // bytes on the wire. Buffered application data returns true at once, and a TLS state of
        // Closed returns true. Otherwise the inner socket is polled, and false is returned on
        // timeout. Any buffered or newly arrived record is then processed and the loop re-checks.
        // Because each pass may poll again, the total wait can exceed microSeconds.
        TlsHandshake tls = connection;
        if (tls == null)
        {
            return innerSocket.Poll(microSeconds, mode);
        }
        for (;;)
        {
            if (tls.BufferedApplicationDataLength > 0)
            {
                return true;
            }
            if (!tls.HasBufferedRecord)
            {
                if (tls.State == TlsVersion2.Closed)
                {
                    return true;
                }
                if (!innerSocket.Poll(microSeconds, mode))
                {
                    return false;
                }
            }
            tls.ReceiveRecord();
        }
    }

    /// <summary>
    /// The ITimedStream form always asks about read readiness.
    /// </summary>
    bool ITimedStream.Poll(int microSeconds)
    {
        return Poll(microSeconds, SelectMode.SelectRead);
    }

    /// <summary>
    /// Gets the session ID.
    /// </summary>
    /// <remarks>
    /// This property is deprecated. Use <see cref="Session" /> property instead.
    /// </remarks>
    [Obsolete("SessionID property has been deprecated and will be removed. Use the Session property instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public string SessionId
    {
        get
        {
            TlsHandshake tls = connection;
            if (tls != null)
            {
                // Null before Handshake.
                return tls.SessionIdText;
            }
            return null;
        }
    }

    /// <summary>
    /// Gets the <see cref="TlsSession" /> associated with the connection.
    /// </summary>
    public TlsSession Session
    {
        get
        {
            TlsHandshake tls = connection;
            if (tls != null)
            {
                // Null until a TLS layer exists.
                return tls.GetSession();
            }
            return null;
        }
    }

    /// <summary>
    /// Gets the <see cref="TlsCipher" /> chosen during the handshake.
    /// </summary>
    public TlsCipher Cipher
    {
        get
        {
            TlsHandshake tls = connection;
            if (tls != null)
            {
                return tls.Cipher;
            }
            // Reports TlsCipher.None when there is no TLS layer.
            return TlsCipher.None;
        }
    }

    public CertificateChain ServerCertificateChain
    {
        get
        {
            TlsHandshake tls = connection;
            if (tls != null)
            {
                // Null when no TLS layer exists.
                return tls.ServerCertificateChain;
            }
            return null;
        }
    }

    public CertificateChain ClientCertificateChain
    {
        get
        {
            TlsHandshake tls = connection;
            if (tls != null)
            {
                // Null when no TLS layer exists.
                return tls.ClientCertificateChain;
            }
            return null;
        }
    }

    public bool IsSecure
    {
        get
        {
            // True as soon as Handshake has assigned the connection field, and false again after
            // ReleaseLayers or Close.
            if (connection == null)
            {
                return false;
            }
            return true;
        }
    }

    public KeyUsage Mode
    {
        // Taken from the current settings' Entity, which also decides the server-only check in
        // Handshake.
        get { return settings.Entity; }
    }

    public AuthState ExchangeMode
    {
        // Constant: this class always reports the initial exchange mode.
        get { return AuthState.Initial; }
    }

    #endregion
    #region Tls

    /// <summary>
    /// Gets or sets the security parameters to use for the SSL/TLS handshake and the subsequent data.
    /// </summary>
    public TlsSettings Settings
    {
        get
        {
            return GetSettings();
        }
        set
        {
            SetSettings(value);
        }
    }

    /// <summary>
    /// Overridable hook behind the Settings getter.
    /// </summary>
    internal virtual TlsSettings GetSettings()
    {
        return settings;
    }

    internal virtual void SetSettings(TlsSettings value)
    {
        // Once the held settings report frozen, any replacement is refused.
        if (settings.IsFrozen)
        {
            throw new InvalidOperationException(StringLookup.GetString(724));
        }
        // Null resets to a default TlsSettings.
        if (value == null)
        {
            value = new TlsSettings();
        }
        if (value.IsFrozen)
        {
            // A frozen instance is stored through Clone(). An unfrozen one is stored as given, so
            // the caller's later edits to it remain visible here until Handshake.
            settings = value.Clone();
            return;
        }
        else
        {
            settings = value;
            return;
        }
    }

    #endregion

    #endregion

    #endregion

    #region private members

    private void LogDebugEvent(TlsDebugEventType type, ProxyType2 direction, TlsDebugLevel severity)
    {
        // The event group is the event type value shifted right by 16 bits. For example, a type
        // value of 0x30005 falls in group 3.
        TlsDebugEventGroup group = (TlsDebugEventGroup)((int)type >> 16);
        var sb = new StringBuilder();
        switch (group)
        {
            case TlsDebugEventGroup.Alert:
                sb.Append(StringLookup.GetString(651));
                break;
            case TlsDebugEventGroup.Info:
                sb.Append(StringLookup.GetString(644));
                break;
            // State changes are not logged through the generic path. Only one specific type value
            // is logged, and for it the cipher goes out at Info level and the session ID bytes as
            // a Verbose data dump.
            case TlsDebugEventGroup.StateChange:
                if ((int)type != 200706)
                {
                    return;
                }
                logWriter.Write(LogLevel.Info, typeof(TlsSocket3), innerSocket.GetHashCode(), StringLookup.GetString(28292), StringUtilities.Format(StringLookup.GetString(702), new object[] { Cipher }));
                byte[] buffer = connection.SessionId;
                logWriter.Write(LogLevel.Verbose, typeof(TlsSocket3), innerSocket.GetHashCode(), StringLookup.GetString(28292), StringLookup.GetString(856), buffer, 0, buffer.Length);
                return;
        }
        // Generic line: prefix for alerts and info, then group name, a colon, the type name and a
        // direction suffix. Important severity logs at Info, and every other severity at Debug.
        sb.Append(GetGroupName(group));
        sb.Append(':');
        sb.Append(GetTypeName(type));
        switch (direction)
        {
            case ProxyType2.Sent:
                sb.Append(StringLookup.GetString(843));
                break;
            case ProxyType2.Received:
                sb.Append(StringLookup.GetString(832));
                break;
        }
        logWriter.Write(severity == TlsDebugLevel.Important ? LogLevel.Info : LogLevel.Debug, typeof(TlsSocket3), innerSocket.GetHashCode(), StringLookup.GetString(28292), sb.ToString());
    }

    /// <summary>
    /// Known groups map to fixed lookup strings. Any other value is rendered as a prefix plus the
    /// enum's text.
    /// </summary>
    private static string GetGroupName(TlsDebugEventGroup group)
    {
        switch (group)
        {
            case TlsDebugEventGroup.Info:
                {
                    return StringLookup.GetString(881);
                }
            case TlsDebugEventGroup.HandshakeMessage:
                {
                    return StringLookup.GetString(876);
                }
            case TlsDebugEventGroup.Alert:
                {
                    return StringLookup.GetString(795);
                }
            case TlsDebugEventGroup.StateChange:
                {
                    return StringLookup.GetString(789);
                }
            case TlsDebugEventGroup.CipherSpec:
                {
                    return StringLookup.GetString(777);
                }
            default:
                {
                    return string.Concat(StringLookup.GetString(830), group);
                }
        }
    }

    /// <summary>
    /// Cast values cover event types without named members. Unlisted values are rendered as a
    /// prefix plus the enum's text.
    /// </summary>
    private static string GetTypeName(TlsDebugEventType type)
    {
        switch (type)
        {
            case (TlsDebugEventType)1:
                {
                    return StringLookup.GetString(824);
                }
            case (TlsDebugEventType)2:
                {
                    return StringLookup.GetString(802);
                }
            case (TlsDebugEventType)4:
                {
                    return StringLookup.GetString(975);
                }
            case TlsDebugEventType.HelloRequest:
                {
                    return StringLookup.GetString(1019);
                }
            case TlsDebugEventType.ClientHello:
                {
                    return StringLookup.GetString(1964);
                }
            case TlsDebugEventType.ServerHello:
                {
                    return StringLookup.GetString(64);
                }
            case TlsDebugEventType.Certificate:
                {
                    return StringLookup.GetString(167);
                }
            case TlsDebugEventType.ServerKeyExchange:
                {
                    return StringLookup.GetString(374);
                }
            case TlsDebugEventType.CertificateRequest:
                {
                    return StringLookup.GetString(329);
                }
            case TlsDebugEventType.ServerHelloDone:
                {
                    return StringLookup.GetString(1006);
                }
            case TlsDebugEventType.CertificateVerify:
                {
                    return StringLookup.GetString(347);
                }
            case TlsDebugEventType.ClientKeyExchange:
                {
                    return StringLookup.GetString(926);
                }
            case TlsDebugEventType.Finished:
                {
                    return StringLookup.GetString(908);
                }
            case TlsDebugEventType.Alert:
                {
                    return StringLookup.GetString(795);
                }
            case TlsDebugEventType.UnknownHandshakeMessage:
                {
                    return StringLookup.GetString(899);
                }
            case TlsDebugEventType.ChangeCipherSpec:
                {
                    return StringLookup.GetString(3152);
                }
            case TlsDebugEventType.Negotiating:
                {
                    return StringLookup.GetString(939);
                }
            case TlsDebugEventType.Secured:
                {
                    return StringLookup.GetString(3167);
                }
            case TlsDebugEventType.Closed:
                {
                    return StringLookup.GetString(3159);
                }
            default:
                {
                    return string.Concat(StringLookup.GetString(3199), type);
                }
        }
    }

    ///<summary>
    /// This API has been deprecated and will be removed. Use LogWriter instead.
    /// </summary>
    [Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public TlsDebugLevel DebugLevel
    {
        // Threshold for the deprecated event only: handlers fire when severity is at most this
        // value. It defaults to Important.
        get { return debugLevel; }
        set { debugLevel = value; }
    }

    /// <summary>
    /// Gets the identifier of the socket in the log. 
    /// </summary>
    internal int InstanceId
    {
        get { return instanceId; }
        // Only the constructor assigns it.
        private set { instanceId = value; }
    }

    #endregion

    #region protected members

    /// <summary>
    /// This API has been deprecated and will be removed. Use <see cref="LogWriter"/> instead.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
    protected virtual void OnDebugEvent(TlsDebugEventArgs arg)
    {
        // Copied to a local, so a concurrent unsubscribe cannot null the field between the check
        // and the call.
        EventHandler<TlsDebugEventArgs> eventhandler = tlsDebug;
        if (eventhandler != null)
        {
            eventhandler(this, arg);
        }
    }

    #endregion

    #region internal members

    internal void NotifyDebug(TlsDebugEventType type, ProxyType2 direction, TlsDebugLevel severity)
    {
        // Two independent sinks. The log writer gets the event whenever its Level is at most Info,
        // regardless of debugLevel. Handlers fire only when severity passes debugLevel and someone
        // has subscribed.
        if (logWriter != null && logWriter.Level <= LogLevel.Info)
        {
            LogDebugEvent(type, direction, severity);
        }
        if (severity > debugLevel)
        {
            return;
        }
        EventHandler<TlsDebugEventArgs> handler = tlsDebug;
        if (handler == null)
        {
            return;
        }
        var args = new TlsDebugEventArgs(type, direction, severity);
        handler(this, args);
    }

    internal void NotifyDebugWithFragment(TlsDebugEventType type, ProxyType2 direction, TlsDebugLevel severity, Fragment fragment)
    {
        // Same two-sink routing as NotifyDebug, with the fragment attached to the event arguments.
        if (logWriter != null && logWriter.Level <= LogLevel.Info)
        {
            LogDebugEvent(type, direction, severity);
        }
        if (severity > debugLevel)
        {
            return;
        }
        EventHandler<TlsDebugEventArgs> handler = tlsDebug;
        if (handler == null)
        {
            return;
        }
        var args = new TlsDebugEventArgs(type, direction, severity, fragment);
        handler(this, args);
    }

    internal void NotifyDebugWithData(TlsDebugEventType type, ProxyType2 direction, TlsDebugLevel severity, byte[] data, int offset, int count)
    {
        // Same two-sink routing as NotifyDebug, with the byte range attached to the event
        // arguments. The log line itself does not include the data.
        if (logWriter != null && logWriter.Level <= LogLevel.Info)
        {
            LogDebugEvent(type, direction, severity);
        }
        if (severity > debugLevel)
        {
            return;
        }
        EventHandler<TlsDebugEventArgs> handler = tlsDebug;
        if (handler == null)
        {
            return;
        }
        var args = new TlsDebugEventArgs(type, direction, severity, data, offset, count);
        handler(this, args);
    }

    #endregion

    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsSocket2"/> class that can connect to a server.
    /// </summary>
    public TlsSocket2() : this(new ProxiedSocket())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsSocket2" /> class that can connect to a server.
    /// </summary>
    /// <param name="addressFamily">One of the <see cref="AddressFamily">AddressFamily</see> values.</param>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public TlsSocket2(AddressFamily addressFamily) : this()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsSocket2" /> class by using the specified <see cref="Socket" />.
    /// </summary>
    /// <param name="socket">The underlying <see cref="Socket" />.</param>
    /// <exception cref="ArgumentException">The <paramref name="socket"/> parameter is not a stream, blocking, TCP <b>Socket</b>.</exception>
    public TlsSocket2(Socket socket) : this(new ProxiedSocket(socket))
    {
        // These checks run after the chained constructor has already wrapped the socket, so an
        // invalid socket still throws ArgumentException to the caller.
        SocketType socketType = socket.SocketType;
        if (socketType != SocketType.Stream)
        {
            throw new ArgumentException(StringLookup.GetString(19720), StringLookup.GetString(26998));
        }
        if (!socket.Blocking)
        {
            throw new ArgumentException(StringLookup.GetString(19749), StringLookup.GetString(26998));
        }
        if (socket.ProtocolType != ProtocolType.Tcp)
        {
            throw new ArgumentException(StringLookup.GetString(19965), StringLookup.GetString(26998));
        }
    }

    /// <summary>
    /// Default of 60000 ms, which Timeout reports and Handshake copies into the TLS layer.
    /// </summary>
    private int timeout = 60000;

    /// <summary>
    /// Only Important-severity events reach TlsDebug handlers unless DebugLevel is raised.
    /// </summary>
    private TlsDebugLevel debugLevel = TlsDebugLevel.Important;

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsSocket2"/> class by using the specified <see cref="ISocket"/>.
    /// </summary>
    /// <param name="socket">The underlying connection-oriented socket.</param>
    public TlsSocket2(ISocket socket)
    {
        // Settings start unfrozen and replaceable. No TLS layer exists until Handshake.
        innerSocket = socket;
        settings = new TlsSettings();
        // A null inner socket is tolerated only here. Most other members dereference innerSocket
        // directly.
        InstanceId = innerSocket == null ? GetHashCode() : innerSocket.GetHashCode();
        ownedStream = null;
    }

    #endregion

    #region Send/Receive overloads

    public int Send(byte[] buffer)
    {
        // The whole array is sent; a null buffer fails at buffer.Length before reaching the core
        // overload.
        return Send(buffer, 0, buffer.Length, SocketFlags.None);
    }

    public int Send(byte[] buffer, SocketFlags socketFlags)
    {
        return Send(buffer, 0, buffer.Length, socketFlags);
    }

    public int Send(byte[] buffer, int size, SocketFlags socketFlags)
    {
        // Sends size bytes starting at offset 0.
        return Send(buffer, 0, size, socketFlags);
    }

    public int Send(byte[] buffer, int offset, int size)
    {
        return Send(buffer, offset, size, SocketFlags.None);
    }

    public int Send(ArraySegment<byte> segment)
    {
        // Unpacks the segment's array, offset and count for the core overload.
        return Send(segment.Array, segment.Offset, segment.Count, SocketFlags.None);
    }

    public int Receive(byte[] buffer)
    {
        // Fills from offset 0 up to the array length.
        return Receive(buffer, 0, buffer.Length, SocketFlags.None);
    }

    public int Receive(byte[] buffer, SocketFlags socketFlags)
    {
        return Receive(buffer, 0, buffer.Length, socketFlags);
    }

    public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
    {
        // Reads up to size bytes into the array starting at offset 0.
        return Receive(buffer, 0, size, socketFlags);
    }

    public int Receive(byte[] buffer, int offset, int size)
    {
        return Receive(buffer, offset, size, SocketFlags.None);
    }

    public int Receive(ArraySegment<byte> segment)
    {
        // Unpacks the segment for the core overload.
        return Receive(segment.Array, segment.Offset, segment.Count, SocketFlags.None);
    }

    #endregion

    #region Handshake

    public void Handshake()
    {
        // A second Handshake on the same socket is refused; use Renegotiate instead.
        TlsHandshake tls = connection;
        if (tls != null)
        {
            throw new InvalidOperationException(StringLookup.GetString(3226));
        }
        // Settings are made read-only first, so later SetSettings calls throw for the rest of this
        // socket's life.
        settings = settings.AsReadOnly();
        // In server mode with a nonzero CertificateSelector, a non-empty
        // AcceptableCertificateAuthorities list is required before any TLS work starts.
        if (settings.Entity == KeyUsage.Server && settings.CertificateSelector != 0)
        {
            if (settings.AcceptableCertificateAuthorities == null || settings.AcceptableCertificateAuthorities.Length == 0)
            {
                throw new InvalidOperationException(StringLookup.GetString(3263));
            }
        }
        // The field is assigned before the layer is configured, so Timeout or LogWriter changes
        // made from here on also reach this layer.
        connection = tls = new TlsHandshake(this, innerSocket, settings, serverName);
        tls.ReadTimeout = timeout;
        tls.Logger = logWriter;
        tls.Close();
    }

    public void Renegotiate()
    {
        // Only valid while a TLS layer exists.
        TlsHandshake tls = connection;
        if (tls == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(3194));
        }
        tls.Close();
    }

    public void ReleaseLayers()
    {
        TlsHandshake tls = connection;
        // The field is cleared before the null check and before Shutdown. After this call the
        // socket is back to plain inner-socket I/O, even if Shutdown throws. Without a layer the
        // call throws InvalidOperationException.
        connection = null;
        if (tls == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(3194));
        }
        tls.Shutdown();
    }

    #endregion

    public ILogWriter LogWriter
    {
        get { return logWriter; }
        set
        {
            // Also handed to a live TLS layer. Handshake passes the current value to a new one.
            logWriter = value;
            TlsHandshake tls = connection;
            if (tls != null)
            {
                tls.Logger = value;
            }
        }
    }

    public ISocketFactory SocketFactory
    {
        // A shared static factory that produces default TlsSocket2 instances.
        get { return socketFactory; }
    }

    #region Open

    /// <summary>
    /// Connects the TLS socket to a server.
    /// </summary>
    /// <param name="remoteEP">An <see cref="EndPoint">EndPoint</see> that represents the remote host.</param>
    public void Connect(EndPoint remoteEP)
    {
        // The server name becomes the IP address's text form. Endpoints that are not IPEndPoints
        // leave it null, and the connect itself is delegated unchanged.
        var ipendpoint = remoteEP as IPEndPoint;
        if (ipendpoint != null && ipendpoint.Address != null)
        {
            serverName = ipendpoint.Address.ToString();
        }
        else
        {
            serverName = null;
        }
        innerSocket.Connect(remoteEP);
    }

    /// <summary>
    /// Connects the TLS socket to a server.
    /// </summary>
    /// <param name="host">The name of the remote host. </param>
    /// <param name="port">The port number of the remote host.</param>
    public void Connect(string host, int port)
    {
        // The host string is kept verbatim as the server name for the later handshake.
        serverName = host;
        innerSocket.Connect(host, port);
    }

    /// <summary>
    /// Asynchronously connects a <see cref="TlsSocket2" /> to a remote host.
    /// </summary>
    public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback asyncCallback, object state)
    {
        // Same server-name rule as the synchronous EndPoint overload, recorded before the
        // asynchronous connect starts.
        var ipendpoint = remoteEP as IPEndPoint;
        if (ipendpoint != null && ipendpoint.Address != null)
        {
            serverName = ipendpoint.Address.ToString();
        }
        else
        {
            serverName = null;
        }
        return GetAsyncSocket().BeginConnect(remoteEP, asyncCallback, state);
    }

    /// <summary>
    /// Begins an asynchronous request for a remote host connection.
    /// </summary>
    public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
    {
        // The host string is kept verbatim as the server name.
        serverName = host;
        return GetAsyncSocket().BeginConnect(host, port, callback, state);
    }

    /// <summary>
    /// Ends a pending asynchronous connection request.
    /// </summary>
    public void EndConnect(IAsyncResult asyncResult)
    {
        // Completes the inner socket's connect; no TLS work happens here.
        GetAsyncSocket().EndConnect(asyncResult);
    }

    #endregion

    #region Listen/Accept

    /// <summary>
    /// A TlsSocket2 argument is unwrapped to its inner socket, so the inner asynchronous socket
    /// receives a socket of its own kind.
    /// </summary>
    public EndPoint GetRemoteEndPoint(ISocket socket)
    {
        TlsSocket2 tlsSocket = socket as TlsSocket2;
        if (tlsSocket != null)
        {
            socket = tlsSocket.innerSocket;
        }
        return GetAsyncSocket().GetRemoteEndPoint(socket);
    }

    /// <summary>
    /// Unwraps a TlsSocket2 argument the same way before delegating the accept.
    /// </summary>
    public IAsyncResult BeginAccept(ISocket socket, AsyncCallback callback, object state)
    {
        TlsSocket2 tlsSocket = socket as TlsSocket2;
        if (tlsSocket != null)
        {
            socket = tlsSocket.innerSocket;
        }
        return GetAsyncSocket().BeginAccept(socket, callback, state);
    }

    public EndPoint EndAccept(IAsyncResult asyncResult)
    {
        // Returns the endpoint reported by the inner socket's accept.
        return GetAsyncSocket().EndAccept(asyncResult);
    }

    public ISocket GetPeer()
    {
        // The accepted peer is wrapped in a fresh TlsSocket2 with no TLS layer. The caller must
        // call Handshake on it before any traffic is encrypted.
        ISocket socket = GetAsyncSocket().GetPeer();
        return new TlsSocket2(socket);
    }

    public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
    {
        // Delegated as is to the inner asynchronous socket.
        return GetAsyncSocket().BeginDisconnect(callback, state);
    }

    public ISocket EndDisconnect(IAsyncResult asyncResult)
    {
        // The resulting socket is wrapped the same way as GetPeer, with no TLS layer.
        ISocket socket = GetAsyncSocket().EndDisconnect(asyncResult);
        return new TlsSocket2(socket);
    }

    #endregion

    #region Send

    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        // Without a TLS layer the inner socket's return value is passed through. With one, the
        // whole range is handed to Write5 and size is reported, and socketFlags is ignored.
        TlsHandshake tls = connection;
        if (tls == null)
        {
            return innerSocket.Send(buffer, offset, size, socketFlags);
        }
        tls.Write5(buffer, offset, size);
        return size;
    }

    public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        // The arguments are captured in a state object whose Execute calls the four-argument
        // Receive. The connection field is therefore read when Execute runs, not at this call.
        ReceiveState operation = new ReceiveState();
        operation.buffer = buffer;
        operation.offset = offset;
        operation.size = size;
        operation.flags = socketFlags;
        operation.owner = this;
        return CompletedTasks.BeginInvoke<int>(new Func<int>(operation.Execute), callback, state);
    }

    public int EndReceive(IAsyncResult asyncResult)
    {
        // Returns the byte count produced by Execute, through CompletedTasks.
        return CompletedTasks.EndInvoke<int>(asyncResult);
    }

    #endregion

    #region Receive

    public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        // The TLS path ignores socketFlags and passes false to Read. ReceiveInternal is the
        // variant that lets callers choose that flag.
        TlsHandshake tls = connection;
        if (tls == null)
        {
            return innerSocket.Receive(buffer, offset, size, socketFlags);
        }
        return tls.Read(buffer, offset, size, false);
    }

    internal int ReceiveInternal(byte[] buffer, int offset, int size, bool flag)
    {
        // Unlike Receive, there is no fallback to the inner socket: a missing TLS layer throws.
        TlsHandshake tls = connection;
        if (tls == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(3097));
        }
        return tls.Read(buffer, offset, size, flag);
    }

    public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        // Mirrors BeginReceive: the state object defers to the four-argument Send when it
        // executes.
        SendState operation = new SendState();
        operation.buffer = buffer;
        operation.offset = offset;
        operation.size = size;
        operation.flags = socketFlags;
        operation.owner = this;
        return CompletedTasks.BeginInvoke<int>(new Func<int>(operation.Execute), callback, state);
    }

    public int EndSend(IAsyncResult asyncResult)
    {
        // Returns the count reported by Send, which on the TLS path is the requested size.
        return CompletedTasks.EndInvoke<int>(asyncResult);
    }

    #endregion

    #region Fields

    /// <summary>
    /// Get a named field.
    /// </summary>
    /// <param name="name">Field name.</param>
    /// <returns>
    /// The current value of the field, or <c>null</c> if unknown.
    /// </returns>
    public object GetService(object name)
    {
        // Returns null with no TLS layer or with a non-string key. Two lookup keys select the
        // pending read or write cipher's CryptoTransform, and every other key yields null.
        TlsHandshake tls = connection;
        if (tls == null)
        {
            return null;
        }
        string key = name as string;
        if (key == null)
        {
            return null;
        }
        if (key == StringLookup.GetString(3293))
        {
            return tls.PendingReadCipher.CryptoTransform;
        }
        if (key == StringLookup.GetString(3277))
        {
            return tls.PendingWriteCipher.CryptoTransform;
        }
        return null;
    }

    #endregion

    #region Close

    public void Shutdown(SocketShutdown how)
    {
        // Acts on the inner socket directly, bypassing the TLS layer.
        innerSocket.Shutdown(how);
    }

    /// <summary>
    /// Closes the TLS layer and releases the owned stream.
    /// </summary>
    public void Close()
    {
        // The flag is set before any teardown, so repeated or nested Close and Dispose calls
        // return at once. The field is cleared before Abort, so other members see no TLS layer
        // while it runs.
        if (closed)
        {
            return;
        }
        closed = true;
        TlsHandshake tls = connection;
        connection = null;
        // When a TLS layer exists, Abort tears it down; the owned stream is then disposed whether
        // or not a TLS layer was active, and the reference is dropped.
        if (tls != null)
        {
            tls.Abort();
        }
        if (ownedStream != null)
        {
            ownedStream.Dispose();
            ownedStream = null;
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Releases the resources used by the <see cref="TlsSocket2" />.
    /// </summary>
    public void Dispose()
    {
        // Same as Close, including the one-time guard.
        Close();
    }

    #endregion

    #region Authentication

    internal TlsSocket3 AdapterSocket
    {
        // Plain storage: nothing else here reads it.
        get { return adapterSocket; }
        set { adapterSocket = value; }
    }

    /// <summary>
    /// The stream is disposed on Close.
    /// </summary>
    public void SetOwnedStream(IConnection stream)
    {
        // Null is refused. A later call replaces the reference, and only the stream held when
        // Close runs is disposed.
        if (stream == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(3345));
        }
        ownedStream = stream;
    }

    #endregion

    #region Async

    public Task HandshakeAsync()
    {
        // Each Task-based member throws immediately rather than returning a faulted task.
        throw CreateAsyncNotSupportedException();
    }

    public Task<int> ReceiveAsync(ArraySegment<byte> buffer)
    {
        throw CreateAsyncNotSupportedException();
    }

    public Task<int> SendAsync(ArraySegment<byte> buffer)
    {
        throw CreateAsyncNotSupportedException();
    }

    public Task CloseAsync()
    {
        throw CreateAsyncNotSupportedException();
    }

    private Exception CreateAsyncNotSupportedException()
    {
        // Shared by all four Task-based members, so they fail with the same message.
        return new NotSupportedException(StringLookup.GetString(3391));
    }

    #endregion

    internal static TlsSocket3 CreateAdapter(ISocket socket)
    {
        // Null is refused before the adapter is built around the socket.
        if (socket == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(26998));
        }
        return new TlsSocket3(socket);
    }

    #region Socket factory

    /// <summary>
    /// Shared by every instance through the SocketFactory property.
    /// </summary>
    private static TlsSocketFactory socketFactory = new TlsSocketFactory();

    private class TlsSocketFactory : ISocketFactory
    {
        /// <summary>
        /// Creates the object.
        /// </summary>
        /// <returns>The object.</returns>
        public ISocket CreateSocket()
        {
            // Each call yields a new socket over a default ProxiedSocket, with default settings.
            return new TlsSocket2();
        }
    }

    #endregion

    #region Operation state

    /// <summary>
    /// Holds one BeginSend call's arguments until CompletedTasks runs Execute.
    /// </summary>
    private sealed class SendState
    {
        public TlsSocket2 owner;
        public byte[] buffer;
        public int offset;
        public int size;
        public SocketFlags flags;

        /// <summary>
        /// Calls the four-argument Send at run time, so the TLS-or-plain choice reflects the
        /// socket's state when this executes.
        /// </summary>
        public int Execute()
        {
            return owner.Send(buffer, offset, size, flags);
        }
    }

    /// <summary>
    /// Holds the arguments for one BeginReceive call until Execute runs, which forwards to the
    /// four-argument Receive overload.
    /// </summary>
    private sealed class ReceiveState
    {
        public TlsSocket2 owner;
        public byte[] buffer;
        public int offset;
        public int size;
        public SocketFlags flags;

        /// <summary>
        /// Like SendState.Execute, the TLS-or-plain choice reflects the socket's state when this
        /// runs, not when BeginReceive captured the arguments.
        /// </summary>
        public int Execute()
        {
            return owner.Receive(buffer, offset, size, flags);
        }
    }

    #endregion
}
