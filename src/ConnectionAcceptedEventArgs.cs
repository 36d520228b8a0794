using System;
using System.Net;


/// <summary>
/// Provides data for the session opened and closed events.
/// </summary>
public class ConnectionAcceptedEventArgs : EventArgs
{
    readonly ThreadSession session;
    readonly EndPoint remoteEndPoint;

    /// <summary>
    /// Gets an object that contains information about the connection.
    /// </summary>
    public ThreadSession Session
    {
        get
        {
            return session;
        }
    }

    /// <summary>
    /// Gets the user of the connection.
    /// </summary>
    public UserAccount Transport
    {
        get
        {
            // Read live from the session on each access, so it reflects the user assigned after
            // the connection was accepted.
            return this.session != null ? this.session.User : null;
        }
    }

    /// <summary>
    /// Gets the remote IP address (IP of client).
    /// </summary>
    public IPAddress RemoteAddress
    {
        get
        {
            IPEndPoint ep = remoteEndPoint as IPEndPoint;
            // Unlike SessionEventArgs, a non-IP endpoint gives IPAddress.None instead of null, so
            // callers need not check for null.
            return (ep != null) ? ep.Address : IPAddress.None;
        }
    }

    /// <summary>
    /// Gets the remote endpoint TCP endpoint.
    /// </summary>
    public EndPoint RemoteEndPoint
    {
        get
        {
            return remoteEndPoint;
        }
    }

    internal ConnectionAcceptedEventArgs(ThreadSession session)
    {
        // A null session throws here, so Session is never null for instances built by this
        // constructor.
        this.remoteEndPoint = session.RemoteEndPoint;
        this.session = session;
    }
}
