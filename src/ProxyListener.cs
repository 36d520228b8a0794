using Rebex.Net;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal class ProxyListener : ProxyConnectorBase
{
    private Socket _listener;

    private Socket _acceptingListener;

    public override EndPoint Connect(EndPoint destination)
    {
        IPEndPoint ep = destination as IPEndPoint;
        if (ep == null)
        {
            DnsEndPoint dnsEndPoint = destination as DnsEndPoint;
            if (dnsEndPoint == null)
            {
                // Only IP or DNS endpoints are accepted.
                throw new ProxySocketException(StringLookup.GetString(17043), ProxySocketExceptionStatus.UnclassifiableError);
            }
            ep = ResolveHost(dnsEndPoint.Host, dnsEndPoint.Port, ProxySocketExceptionStatus.NameResolutionFailure);
        }
        ConnectSocket(ep);
        return Socket.RemoteEndPoint;
    }

    public override EndPoint Bind(ProxiedSocket controlSocket)
    {
        // The listener uses the control socket's address family and address, so it listens on a local
        // address of the same kind.
        IPEndPoint iPEndPoint = (IPEndPoint)controlSocket.LocalEndPoint;
        object sync = SyncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(sync, ref lockTaken);
            _listener = new Socket(iPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(sync);
            }
        }
        // Buffer sizes are applied only when HasRuntimeType is false.
        if (!CoreUtilities.HasRuntimeType)
        {
            if (ReceiveBufferSize.HasValue)
            {
                _listener.ReceiveBufferSize = ReceiveBufferSize.Value;
            }
            if (SendBufferSize.HasValue)
            {
                _listener.SendBufferSize = SendBufferSize.Value;
            }
        }
        _listener.SendTimeout = Timeout;
        _listener.ReceiveTimeout = Timeout;
        _listener.NoDelay = true;
        LocalPortRange.BindToAvailablePort(_listener, iPEndPoint.Address);
        // Backlog 0 leaves the queue length to the system; only one connection is ever accepted.
        _listener.Listen(0);
        // The actual bound endpoint is returned, which matters when the range is Any and the port
        // came from the system.
        iPEndPoint = (IPEndPoint)_listener.LocalEndPoint;
        return iPEndPoint;
    }

    public override EndPoint GetLocalEndPoint()
    {
        object sync = SyncRoot;
        bool lockTaken = false;
        Socket tcpSocket;
        try
        {
            Monitor.Enter(sync, ref lockTaken);
            tcpSocket = _listener;
            // The listener is taken out under the lock so a second call cannot use it; a second
            // call throws. Close can still reach it while Accept blocks.
            _listener = null;
            _acceptingListener = tcpSocket;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(sync);
            }
        }
        if (tcpSocket == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(16809));
        }
        // Blocks until one peer connects, then the listener is closed because no further
        // connections are accepted.
        Socket socket = tcpSocket.Accept();
        tcpSocket.Close();
        SocketWrapper wrapper = new SocketWrapper(socket);
        SetSocket(wrapper);
        return socket.RemoteEndPoint;
    }

    public override void Close()
    {
        base.Close();
        object sync = SyncRoot;
        Socket listener;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(sync, ref lockTaken);
            // Swaps the listener out under the lock so Close closes it at most once, including
            // one that GetLocalEndPoint is waiting on.
            listener = _listener ?? _acceptingListener;
            _listener = null;
            _acceptingListener = null;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(sync);
            }
        }
        if (listener != null)
        {
            listener.Close();
        }
    }
}
