using System;
using System.Net;
using System.Threading;

/// <summary>
/// Session served on the current thread. Its state is available through <see cref="Current"/>
/// while a scope created by <see cref="EnterScope"/> is active.
/// </summary>
public class ThreadSession
{
    private const string InvalidStateMessage = "Could not attach new session on this thread. Found existing and unexpected foreign session. This can be sign of the significant problems in the server (UserfileSystem class) logic.";
    private ISshConnection _connection;
    private object _tag;

    /// <summary>
    /// Gets <see cref="ThreadSession"/> assigned to this thread.
    /// </summary>
    public static ThreadSession Current
    {
        get
        {
            return localSession.Value;
        }
    }

    /// <summary>
    /// Binds this session to the current thread and returns a token that must be disposed when serving ends.
    /// </summary>
    internal IDisposable EnterScope()
    {
        // Throws when a different session is already bound to this thread, so one thread never
        // serves two sessions at once.
        AttachOuterSession();
        // If this same session is already bound, the outer scope keeps ownership and only a no-op
        // token comes back, so disposing a nested scope does not unbind the session.
        if (localSession.Value == null)
        {
            return new ThreadLocalScope<ThreadSession>(this, localSession);
        }
        return default(NoOpDisposable);
    }

    private void AttachOuterSession()
    {
        ThreadSession existing = localSession.Value;
        if (existing == null || object.ReferenceEquals(existing, this)) return;
        throw new Exception(StringLookup.GetString(115634));
    }

    internal ISshConnection State
    {
        get { return _connection; }
    }

    /// <summary>
    /// Unique session identifier.
    /// </summary>
    public int SessionId
    {
        get { return _connection.ConnectionId; }
    }

    /// <summary>
    /// Value set by the server. It has server-specific meaning.
    /// </summary>
    public object Tag
    {
        get
        {
            return _tag;
        }
        internal set
        {
            _tag = value;
        }
    }

    public TransferStage Protocol
    {
        get
        {
            return (TransferStage)_connection.Status;
        }
    }

    /// <summary>
    /// Account username used to authenticate session with.
    /// </summary>
    public string UserName
    {
        get
        {
            UserAccount user = User;
            if (user == null) return null;
            return user.Name;
        }
    }

    /// <summary>
    /// Account object used to authenticate session with.
    /// </summary>
    public UserAccount User
    {
        get
        {
            return _connection.ChannelToken as UserAccount;
        }
    }

    /// <summary>
    /// IP address of the session. Attribute is corresponding to <see cref="RemoteEndPoint"/>.
    /// </summary>
    public IPAddress ClientAddress
    {
        get
        {
            // Endpoints that are not IP endpoints give IPAddress.None rather than null.
            IPEndPoint endPoint = _connection.RemoteEndPoint as IPEndPoint;
            if (endPoint == null) return IPAddress.None;
            return endPoint.Address;
        }
    }

    /// <summary>
    /// IP address and port of the session.
    /// </summary>
    public EndPoint RemoteEndPoint
    {
        get
        {
            return _connection.RemoteEndPoint;
        }
    }

    public TimeSpan ConnectedFor
    {
        get
        {
            return DateTime.UtcNow - _connection.ConnectedAt;
        }
    }

    internal string Banner
    {
        get { return _connection.ServerVersion; }
    }

    internal ThreadSession(ISshConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Terminates the session.
    /// </summary>
    public void Close()
    {
        _connection.RequestDisconnect();
    }

    internal void Terminate()
    {
        _connection.Dispose();
    }

    /// <summary>
    /// Sends a text to every shell channel of the session.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="message"/> parameter is <c>null</c>.</exception>
    public void BroadcastText(string message)
    {
        if (message == null) throw new ArgumentNullException(StringLookup.GetString(11992));
        // The message is encoded once and the same bytes go to every channel.
        byte[] data = TextEncodings.DefaultEncoding.GetBytes(message);
        ISshStreamEx[] channels = _connection.GetChannels();
        foreach (ISshStreamEx channel in channels)
        {
            // Only channels whose handler is an ISshSession receive the text; other channel kinds are
            // skipped.
            ISshSession session = channel.Handler as ISshSession;
            if (session != null)
            {
                session.Terminal.ProcessBytes(data, 0, data.Length);
            }
        }
    }

    /// <summary>
    /// Per-thread slot read by Current; it is null on threads outside an EnterScope scope.
    /// </summary>
    private static readonly ThreadLocal<ThreadSession> localSession = new ThreadLocal<ThreadSession>();
}
