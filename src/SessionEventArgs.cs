using System;
using System.Net;


/// <summary>
/// Provides data for the client connection events.
/// </summary>
public abstract class SessionEventArgs : EventArgs
{
    /// <summary>
    /// All fields are readonly and set only by the internal constructor, so handlers can read but
    /// never replace the session data.
    /// </summary>
    readonly ThreadSession session;
    readonly string hostName;
    readonly EndPoint remoteEndPoint;
    readonly string clientVersion;
    readonly EntryCollection context;

    /// <summary>
    /// Gets the server-client session.
    /// </summary>
    public ThreadSession Session
    {
        get
        {
            return session;
        }
    }

    /// <summary>
    /// Gets the name for the server-client session.
    /// </summary>
    public string HostName
    {
        get
        {
            return hostName;
        }
    }
    /// <summary>
    /// Gets the remote endpoint of a client connection.
    /// </summary>
    public EndPoint RemoteEndPoint
    {
        get
        {
            return remoteEndPoint;
        }
    }
    /// <summary>
    /// Gets the remote TCP endpoint (IP of client) of a client connection.
    /// </summary>
    public IPAddress RemoteAddress
    {
        get
        {
            // Only an IPEndPoint carries an address; any other endpoint type, or a null endpoint,
            // yields null rather than a placeholder address.
            IPEndPoint ep = remoteEndPoint as IPEndPoint;
            return (ep != null) ? ep.Address : null;
        }
    }
    /// <summary>
    /// Gets the identification string of an SSH client.
    /// </summary>
    public string ClientVersion
    {
        get
        {
            return clientVersion;
        }
    }
    /// <summary>
    /// Gets the context the session belongs to.
    /// </summary>
    public EntryCollection Context
    {
        get
        {
            return context;
        }
    }

    /// <summary>
    /// The endpoint and client banner are copied from the session once, here, so later changes on
    /// the session are not reflected; a null session throws here.
    /// </summary>
    internal SessionEventArgs(string name, ThreadSession session, EntryCollection server)
    {
        this.hostName = name;
        this.session = session;
        this.remoteEndPoint = session.RemoteEndPoint;
        this.clientVersion = session.Banner;
        this.context = server;
    }
}
