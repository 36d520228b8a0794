/*
 * Wraps a TCP Socket that may not exist until Connect runs. Timeout, buffer sizes and NoDelay are
 * kept on the wrapper; Connect creates the socket, applies them and connects, and members needing
 * the socket call EnsureSocket first. Close sets a volatile flag before disposing, so a Connect
 * that fails because of a concurrent Close surfaces as SocketException with OperationAborted
 * instead of its raw error.
 */
using System;
using System.Net;
using System.Net.Sockets;

internal class SocketWrapper : ISocket, IDisposable, HandledSocket
{
    private Socket socket;

    private int? sendBufferSize;

    private int? receiveBufferSize;

    private bool noDelay;

    private volatile bool closed;

    /// <summary>
    /// Milliseconds; given to new sockets in CreateSocket and to an existing socket each time
    /// Timeout is set.
    /// </summary>
    private int timeout = 60000;

    /// <summary>
    /// Only this constructor turns NoDelay on; a wrapper over an existing socket starts with it
    /// off.
    /// </summary>
    public SocketWrapper()
    {
        this.noDelay = true;
    }

    /// <summary>
    /// The given socket is kept as is; its timeouts change only when Timeout is set, and Connect
    /// reuses it while it is unconnected.
    /// </summary>
    public SocketWrapper(Socket socket)
    {
        if (socket == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(26998));
        }
        this.socket = socket;
    }

    public Socket UnderlyingSocket
    {
        get
        {
            return this.socket;
        }
    }

    public bool IsConnected
    {
        get
        {
            if (this.socket == null)
            {
                return false;
            }
            return this.socket.Connected;
        }
    }

    /// <summary>
    /// Members needing the socket throw InvalidOperationException, rather than
    /// NullReferenceException, before Connect or CreateSocket has run.
    /// </summary>
    private void EnsureSocket()
    {
        if (this.socket == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(29843));
        }
    }

    public EndPoint LocalEndPoint
    {
        get
        {
            this.EnsureSocket();
            return this.socket.LocalEndPoint;
        }
    }

    public EndPoint RemoteEndPoint
    {
        get
        {
            this.EnsureSocket();
            return this.socket.RemoteEndPoint;
        }
    }

    public int Timeout
    {
        get
        {
            return this.timeout;
        }
        set
        {
            // Zero or negative becomes -1, which Socket treats as no timeout; 1 to 999 is raised
            // to 1000, so 500 stores 1000; larger values pass through.
            int requested = value;
            if (requested <= 0)
            {
                value = -1;
            }
            else
            {
                int minimum = 1000;
                if (requested < minimum)
                {
                    value = 1000;
                }
            }
            this.timeout = value;
            if (this.socket != null)
            {
                this.socket.SendTimeout = value;
                this.socket.ReceiveTimeout = value;
            }
        }
    }

    public int SendBufferSize
    {
        get
        {
            return this.sendBufferSize.GetValueOrDefault();
        }
        // Zero or negative clears the setting, after which the getter returns 0 and Connect leaves
        // the socket's own size; positive values are raised to at least 1024, so 100 becomes 1024.
        set
        {
            if (value <= 0)
            {
                this.sendBufferSize = null;
                return;
            }
            this.sendBufferSize = new int?(Math.Max(1024, value));
        }
    }

    public int ReceiveBufferSize
    {
        get
        {
            return this.receiveBufferSize.GetValueOrDefault();
        }
        set
        {
            if (value <= 0)
            {
                this.receiveBufferSize = null;
                return;
            }
            this.receiveBufferSize = new int?(Math.Max(1024, value));
        }
    }

    public bool NoDelay
    {
        get
        {
            return this.noDelay;
        }
        // Applied only at the next Connect; a socket that is already connected is not updated.
        set
        {
            this.noDelay = value;
        }
    }

    /// <summary>
    /// Does nothing before a socket exists. The flag is set before Dispose so a Connect blocked on
    /// another thread sees it once its call fails.
    /// </summary>
    public void Close()
    {
        if (this.socket != null)
        {
            this.closed = true;
            this.socket.Dispose();
        }
    }

    /// <summary>
    /// An existing unconnected socket is reused and addressFamily is ignored; a connected one makes
    /// this throw.
    /// </summary>
    public void CreateSocket(AddressFamily addressFamily)
    {
        if (this.socket != null)
        {
            if (this.socket.Connected)
            {
                throw new InvalidOperationException(StringLookup.GetString(31535));
            }
        }
        else
        {
            this.socket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
            this.socket.SendTimeout = this.timeout;
            this.socket.ReceiveTimeout = this.timeout;
        }
    }

    /// <summary>
    /// Only IPEndPoint targets are accepted; buffer sizes are applied only when set, NoDelay every
    /// time.
    /// </summary>
    public void Connect(EndPoint remoteEndPoint)
    {
        if (remoteEndPoint == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(31698));
        }
        IPEndPoint iPEndPoint = remoteEndPoint as IPEndPoint;
        if (iPEndPoint == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(31689));
        }
        this.CreateSocket(iPEndPoint.AddressFamily);
        if (this.receiveBufferSize.HasValue)
        {
            this.socket.ReceiveBufferSize = this.receiveBufferSize.Value;
        }
        if (this.sendBufferSize.HasValue)
        {
            this.socket.SendBufferSize = this.sendBufferSize.Value;
        }
        this.socket.NoDelay = this.noDelay;
        try
        {
            this.socket.Connect(remoteEndPoint);
        }
        catch (ObjectDisposedException)
        {
            if (!this.closed)
            {
                throw;
            }
            throw new SocketException(NetworkHelper.OperationAborted);
        }
        catch (SocketException)
        {
            if (!this.closed)
            {
                throw;
            }
            throw new SocketException(NetworkHelper.OperationAborted);
        }
    }

    /// <summary>
    /// A literal IP is used directly; otherwise the name is resolved and SelectEndPoint takes the
    /// first IPv4 address, falling back to IPv6.
    /// </summary>
    public void Connect(string host, int port)
    {
        IPEndPoint iPEndPoint = NetworkHelper.ParseEndPoint(host, port);
        if (iPEndPoint == null)
        {
            IPHostEntry hostEntry = NetworkHelper.GetHostEntry(host);
            iPEndPoint = NetworkHelper.SelectEndPoint(hostEntry, port);
        }
        this.Connect(iPEndPoint);
    }

    public bool Poll(int microSeconds, SelectMode mode)
    {
        this.EnsureSocket();
        return this.socket.Poll(microSeconds, mode);
    }

    public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        this.EnsureSocket();
        return this.socket.Receive(buffer, offset, size, socketFlags);
    }

    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        this.EnsureSocket();
        return this.socket.Send(buffer, offset, size, socketFlags);
    }

    public void Shutdown(SocketShutdown how)
    {
        this.EnsureSocket();
        this.socket.Shutdown(how);
    }

    internal int Available
    {
        get
        {
            this.EnsureSocket();
            return this.socket.Available;
        }
    }

    public IntPtr Handle
    {
        get
        {
            this.EnsureSocket();
            return this.socket.Handle;
        }
    }

    internal IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        this.EnsureSocket();
        return this.socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
    }

    internal int EndSend(IAsyncResult asyncResult)
    {
        this.EnsureSocket();
        return this.socket.EndSend(asyncResult);
    }

    internal IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        this.EnsureSocket();
        return this.socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
    }

    internal int EndReceive(IAsyncResult asyncResult)
    {
        this.EnsureSocket();
        return this.socket.EndReceive(asyncResult);
    }

    public void Dispose()
    {
        this.Close();
    }

    /// <summary>
    /// Explicit HandledSocket members expose this wrapper and the current UnderlyingSocket, which
    /// is null before any socket exists.
    /// </summary>
    Option<ISocket> HandledSocket.SocketObject
    {
        get
        {
            return this;
        }
    }

    Option<Socket> HandledSocket.NativeSocket
    {
        get
        {
            return this.UnderlyingSocket;
        }
    }
}
