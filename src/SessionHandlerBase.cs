/*
 * Declares server building blocks: an account collection that stores UserAccount objects as given,
 * a NamedItem base whose name must be non-null and whose id and session factory throw unless
 * overridden, and an abstract session handler that keeps a list of NamedItem handlers and turns
 * socket events into AcceptSocket calls and host log entries. PacketHandler and ConfigHolder are
 * thin packet-dispatch and security-context holders.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Account collection.
/// </summary>
public class EntryCollection : Rebex.Net.NamedCollection<UserAccount>
{
    internal EntryCollection(IDictionary<string, UserAccount> collection) : base(collection)
    {
    }

    /// <summary>
    /// Items are stored unconverted, so the instance passed to AddEntry is the one kept.
    /// </summary>
    internal override UserAccount CreateFromInternalUser(UserAccount inner)
    {
        return inner;
    }

    /// <summary>
    /// Creates and registers a new account.
    /// </summary>
    public UserAccount AddEntry(string name, string password)
    {
        UserAccount user = new UserAccount(name, password);
        Add(user);
        return user;
    }
}

public abstract class NamedItem
{
    private string _name;

    public string Name
    {
        get { return _name; }
        private set { _name = value; }
    }

    protected NamedItem(string name)
    {
        if (name == null) throw new ArgumentNullException(StringLookup.GetString(58621));
        Name = name;
    }

    /// <summary>
    /// Throws InvalidOperationException unless a subclass overrides it.
    /// </summary>
    public virtual int ComputeId()
    {
        throw new InvalidOperationException(StringLookup.GetString(115672));
    }

    protected internal virtual SessionHandlerBase CreateSession(ServerHost host)
    {
        throw new NotSupportedException(StringLookup.GetString(115694));
    }
}

public abstract class SessionHandlerBase : ISocketEventSink
{
    private readonly ServerHost _host;
    /// <summary>
    /// Registered handlers in insertion order; HasHandlers reports whether any are present.
    /// </summary>
    private readonly List<NamedItem> inner;

    internal abstract IEnumerable<ThreadSession> EnumerateSessions();

    protected internal abstract void AcceptSocket(Socket socket);

    internal abstract ISshWriter OpenFile(UserAccount account, ThreadSession session, string subsystemName, out string error);

    internal abstract bool TryOpenFile(UserAccount account, ThreadSession session, string host, int port, Action<ISshWriter> callback);

    protected SessionHandlerBase(ServerHost host)
    {
        _host = host;
        inner = new List<NamedItem>();
    }

    internal bool HasHandlers
    {
        get { return inner.Count > 0; }
    }

    protected internal virtual void AddHandler(NamedItem handler)
    {
        inner.Add(handler);
    }

    protected internal virtual bool RemoveHandler(NamedItem handler)
    {
        return inner.Remove(handler);
    }

    void ISocketEventSink.OnSocketAssigned(Socket socket)
    {
        AcceptSocket(socket);
    }

    /// <summary>
    /// With an exception, the message and error become arguments of a looked-up format string;
    /// otherwise the message is logged as is. Both use the concrete handler type and 0 as context.
    /// </summary>
    void ISocketEventSink.OnLog(LogLevel level, string message, Exception error)
    {
        if (error != null)
        {
            _host.WriteLogForType(level, GetType(), 0, StringLookup.GetString(115589), new object[] { message, error });
            return;
        }
        _host.WriteLogWithType(level, GetType(), 0, message);
    }

    internal virtual void OnClosing()
    {
    }
}

internal abstract class PacketHandler
{
    public abstract bool HandlePacket(SshPacketType packetType, BinaryBuffer buffer);

    public abstract ChannelHost CreateProcessor();

    public virtual void OnReset()
    {
    }

    public virtual string ChannelName
    {
        get
        {
            return null;
        }
    }

    protected PacketHandler()
    {
    }
}

internal class ConfigHolder
{
    private SspiContext _settings;

    public SspiContext GetSettings()
    {
        return _settings;
    }

    public ConfigHolder(string package, string target)
    {
        // The context is built once per holder, and GetSettings returns that same instance every
        // time.
        _settings = new SspiContext(package, TraceOption.Inbound, Trace2.Native, target, TraceFlags.Integrity, (string)null, (string)null, (string)null);
    }
}
