/*
 * Supplies proxy-aware connections with a socket factory that carries the caller's log writer, a
 * socket's open or closed state, and a host's address list with IPv4 addresses ahead of IPv6 ones.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

internal static class ProxyResolver
{
    /// <summary>
    /// A null factory becomes a new Proxy; a Proxy is cloned and the writer set on the clone, not
    /// on the passed instance; any other factory is returned without the writer.
    /// </summary>
    public static ISocketFactory GetProxyFactory(ISocketFactory factory, ILogWriter logWriter)
    {
        if (factory == null)
        {
            Proxy proxy = new Proxy();
            proxy.LogWriter = logWriter;
            return proxy;
        }
        Proxy proxy2 = factory as Proxy;
        if (proxy2 != null)
        {
            proxy2 = proxy2.Clone();
            proxy2.LogWriter = logWriter;
            return proxy2;
        }
        return factory;
    }

    /// <summary>
    /// IAsyncSocket implementations report their own state; other sockets map IsConnected to Open
    /// or Closed.
    /// </summary>
    public static SocketState ResolveStatus(ISocket socket)
    {
        IAsyncSocket asyncSocket = socket as IAsyncSocket;
        if (asyncSocket != null)
        {
            return asyncSocket.GetState();
        }
        if (socket.IsConnected)
        {
            return SocketState.Open;
        }
        return SocketState.Closed;
    }

    /// <summary>
    /// IPv4 addresses first, then IPv6, each in lookup order; other families are dropped.
    /// </summary>
    private static IList<IPAddress> SortAddresses(IPHostEntry hostEntry)
    {
        List<IPAddress> list = new List<IPAddress>();
        for (int i = 0; i < hostEntry.AddressList.Length; i++)
        {
            IPAddress iPAddress = hostEntry.AddressList[i];
            if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                list.Add(iPAddress);
            }
        }
        int j = 0;
        while (j < hostEntry.AddressList.Length)
        {
            IPAddress iPAddress2 = hostEntry.AddressList[j];
            if (iPAddress2.AddressFamily == AddressFamily.InterNetworkV6)
            {
                list.Add(iPAddress2);
            }
            j++;
        }
        return list;
    }

    /// <summary>
    /// A literal address returns a one-element list without DNS, and port matters only to that
    /// parse. Lookup errors, and an empty sorted list raised as SocketException 11001, become a
    /// ProxySocketException with NameResolutionFailure and the inner message appended.
    /// </summary>
    public static IList<IPAddress> ResolveAddresses(string host, int port)
    {
        IList<IPAddress> result;
        IPEndPoint ipendPoint = NetworkHelper.ParseEndPoint(host, port);
        if (ipendPoint != null)
        {
            return new IPAddress[]
            {
                ipendPoint.Address
            };
        }
        try
        {
            IPHostEntry hostEntry = NetworkHelper.GetHostEntry(host);
            IList<IPAddress> list = ProxyResolver.SortAddresses(hostEntry);
            if (list.Count == 0)
            {
                throw new SocketException(11001);
            }
            result = list;
        }
        catch (Exception innerException)
        {
            throw new ProxySocketException(StringLookup.GetString(16623) + innerException.Message, ProxySocketExceptionStatus.NameResolutionFailure, innerException);
        }
        return result;
    }
}
