/*
 * Listens for TCP connections on one IP endpoint and hands each accepted socket to an
 * ISocketEventSink. The constructor already creates and binds the socket. StartListening applies
 * options, starts listening and arms an asynchronous accept. Its callback, OnAccept, re-arms
 * itself before passing the new socket on. The volatile listening flag, read on the callback
 * thread, separates an expected accept failure after Dispose or RecreateSocket from an unexpected
 * one. RecreateSocket leaves a fresh bound socket that is not listening, so StartListening must be
 * called again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Rebex;

internal class ConnectionListener : IDisposable
{
    public ConnectionListener(EndPoint endpoint, string alpn, ISocketEventSink owner)
    {
        this.endPoint = endpoint;
        this.handler = owner;
        this.Backlog = 16;
        // The type check runs after the fields are set but before any socket is created, so a
        // non-IP endpoint never allocates one.
        if (!(endpoint is IPEndPoint))
        {
            throw new ArgumentException(StringLookup.GetString(31107), StringLookup.GetString(31148));
        }
        this.socket = CreateSocket(endpoint);
    }

    public EndPoint LocalEndPoint
    {
        get
        {
            return this.endPoint;
        }
    }

    public ISocketEventSink Handler
    {
        get
        {
            return this.handler;
        }
    }

    public int? ReceiveBufferSize
    {
        get
        {
            return this.receiveBufferSize;
        }
        set
        {
            this.receiveBufferSize = value;
        }
    }

    public int? SendBufferSize
    {
        get
        {
            return this.sendBufferSize;
        }
        set
        {
            this.sendBufferSize = value;
        }
    }

    public int Backlog
    {
        get
        {
            return this.backlog;
        }
        set
        {
            this.backlog = value;
        }
    }

    private static Socket CreateSocket(EndPoint endpoint)
    {
        Socket socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Bind(endpoint);
        }
        catch (SocketException ex)
        {
            // A bind failure with error code 10048 becomes an InvalidOperationException wrapping
            // the original; any other socket error is rethrown unchanged.
            if (NetworkHelper.ErrorCode(ex) == 10048)
            {
                throw new InvalidOperationException(StringLookup.GetString(31145), ex);
            }
            throw;
        }
        return socket;
    }

    public bool IsListening
    {
        get
        {
            return this.listening;
        }
    }

    public void StartListening()
    {
        lock (this.syncRoot)
        {
            // Starting twice throws, and only RecreateSocket and Dispose clear listening, so each
            // further start needs one of those in between.
            if (this.listening)
            {
                throw new InvalidOperationException(StringLookup.GetString(31297));
            }
            if (!CoreUtilities.HasRuntimeType)
            {
                int? num = this.ReceiveBufferSize;
                if (num != null)
                {
                    this.socket.ReceiveBufferSize = this.ReceiveBufferSize.Value;
                }
                int? num2 = this.SendBufferSize;
                if (num2 != null)
                {
                    this.socket.SendBufferSize = this.SendBufferSize.Value;
                }
            }
            this.socket.NoDelay = true;
            this.socket.Listen(this.Backlog);
            // The socket is passed as the async state so the callback re-arms on the socket it
            // started on, even if this.socket is replaced meanwhile.
            this.socket.BeginAccept(new AsyncCallback(this.OnAccept), this.socket);
            this.listening = true;
        }
        lock (this.syncRoot)
        {
            IPEndPoint ipendPoint = this.endPoint as IPEndPoint;
            IPEndPoint ipendPoint2 = this.socket.LocalEndPoint as IPEndPoint;
            // When the requested port was 0, the bound port is written back into the same
            // IPEndPoint object that LocalEndPoint returns, so port 0 becomes the port the socket
            // actually received.
            if (ipendPoint != null && ipendPoint2 != null && ipendPoint.Port == 0)
            {
                ipendPoint.Port = ipendPoint2.Port;
            }
        }
    }

    public void RecreateSocket()
    {
        lock (this.syncRoot)
        {
            if (!this.listening)
            {
                throw new InvalidOperationException(StringLookup.GetString(31342));
            }
            this.listening = false;
            this.socket.Close();
            this.socket = CreateSocket(this.endPoint);
        }
    }

    public void Dispose()
    {
        lock (this.syncRoot)
        {
            // Clearing listening before Close lets the pending accept callback treat its resulting
            // failure as expected and stop quietly.
            this.listening = false;
            this.socket.Close();
        }
    }

    private void OnAccept(IAsyncResult result)
    {
        Socket socket = null;
        try
        {
            Socket socket2 = (Socket)result.AsyncState;
            try
            {
                socket = socket2.EndAccept(result);
            }
            catch (Exception ex)
            {
                // A failed accept after Dispose or RecreateSocket ends the accept loop without
                // logging. Otherwise the failure is logged and the loop is re-armed below.
                if (!this.listening)
                {
                    return;
                }
                if (ex is ObjectDisposedException || ex is SocketException)
                {
                    this.handler.OnLog(LogLevel.Debug, StringLookup.GetString(31263), null);
                }
                else
                {
                    this.handler.OnLog(LogLevel.Info, StringLookup.GetString(31290), ex);
                }
            }
            socket2.BeginAccept(new AsyncCallback(this.OnAccept), socket2);
        }
        catch (ObjectDisposedException ex2)
        {
            if (this.listening)
            {
                this.handler.OnLog(LogLevel.Error, StringLookup.GetString(31448), ex2);
            }
        }
        catch (Exception ex3)
        {
            this.handler.OnLog(LogLevel.Error, StringLookup.GetString(31476), ex3);
        }
        // The accepted socket is dispatched only after the next accept is armed, so a slow or
        // throwing handler does not delay new connections. Handler exceptions are logged, not
        // rethrown.
        if (socket != null)
        {
            try
            {
                this.handler.OnSocketAssigned(socket);
            }
            catch (Exception ex4)
            {
                this.handler.OnLog(LogLevel.Error, StringLookup.GetString(31371), ex4);
            }
        }
    }

    private readonly object syncRoot = new object();

    private readonly EndPoint endPoint;

    private Socket socket;

    private readonly ISocketEventSink handler;

    private volatile bool listening;

    private int? receiveBufferSize;

    private int? sendBufferSize;

    private int backlog;
}
