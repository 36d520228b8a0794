using System.Threading;

/// <summary>
/// A SOCKS listener as its sessions see it: the settings they use and an id for the log.
/// </summary>
internal class ConnectionAcceptor
{
	private static int lastInstanceId;

	public ConnectionAcceptor(ListenerSettings settings)
	{
		this.Settings = settings;
		this.InstanceId = Interlocked.Increment(ref lastInstanceId);
	}

	public ListenerSettings Settings { get; private set; }

	public int InstanceId { get; private set; }
}
