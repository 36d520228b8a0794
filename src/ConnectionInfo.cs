/*
 * Holds a connection together with its local and remote endpoints as three settable properties.
 * The constructor assigns them through the property setters, and no value is checked for null, so
 * any of them may be null or replaced later.
 */
using System.Net;

internal class ConnectionInfo
{
	private IConnection transport;

	private System.Net.EndPoint localEndPoint;

	private System.Net.EndPoint remoteEndPoint;

	public ConnectionInfo(IConnection transport, System.Net.EndPoint localEndPoint, System.Net.EndPoint remoteEndPoint)
	{
		this.Transport = transport;
		this.LocalEndPoint = localEndPoint;
		this.RemoteEndPoint = remoteEndPoint;
	}

	public IConnection Transport
	{
		get { return transport; }
		set { transport = value; }
	}

	public System.Net.EndPoint LocalEndPoint
	{
		get { return localEndPoint; }
		set { localEndPoint = value; }
	}

	public System.Net.EndPoint RemoteEndPoint
	{
		get { return remoteEndPoint; }
		set { remoteEndPoint = value; }
	}
}
