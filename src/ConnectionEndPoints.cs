/*
 * Exposes the local and remote endpoints of a wrapped ISocket, reading them from the socket on
 * every access instead of caching them.
 */
using System.Net;
using System.Net.Sockets;

internal class ConnectionEndPoints
{
	readonly ISocket socket;

	public System.Net.EndPoint LocalEndPoint
	{
		get { return this.socket.LocalEndPoint; }
	}

	public System.Net.EndPoint RemoteEndPoint
	{
		get { return this.socket.RemoteEndPoint; }
	}

	public ConnectionEndPoints(ISocket socket)
	{
		this.socket = socket;
	}
}
