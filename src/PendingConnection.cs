/*
 * Pairs a task producing a connection's ConnectionInfo with a task producing an endpoint, as two
 * settable properties with no logic of their own.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

internal class PendingConnection
{
	private Task<ConnectionInfo> connectionTask;

	private Task<System.Net.EndPoint> endPointTask;

	public Task<ConnectionInfo> ConnectionTask { get { return connectionTask; } set { connectionTask = value; } }

	public Task<System.Net.EndPoint> EndPointTask { get { return endPointTask; } set { endPointTask = value; } }
}
