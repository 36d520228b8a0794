using System;
using System.Net;


/// <summary>
/// Provides data for the client connected event.
/// </summary>
public class ConnectionRequestEventArgs : EventArgs
{
    readonly EndPoint remoteEndPoint;
    bool allowed;

    /// <summary>
    /// Gets the remote IP address (IP of client).
    /// </summary>
    public IPAddress RemoteAddress
    {
        get
        {
            IPEndPoint ep = this.remoteEndPoint as IPEndPoint;
            // A non-IP or null endpoint gives IPAddress.None rather than null.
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
            return this.remoteEndPoint;
        }
    }

    /// <summary>
    /// Gets or sets the value if the connection should be accepted. Defaults to true.
    /// </summary>
    public bool Allowed
    {
        get { return this.allowed; }
        set { this.allowed = value; }
    }

    internal ConnectionRequestEventArgs(EndPoint endPoint)
    {
        this.remoteEndPoint = endPoint;
        // Connections are accepted unless a handler sets this to false.
        this.allowed = true;
    }
}
