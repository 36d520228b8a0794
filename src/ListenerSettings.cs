using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Settings of a SOCKS listener, shared by every session it accepts.
/// </summary>
internal class ListenerSettings
{
	/// <summary>
	/// Log that sessions write to, each under its own type and id.
	/// </summary>
	public ScopedLogWriter LogContext { get; set; }

	/// <summary>
	/// Checks user name and password; null means clients connect without authentication.
	/// </summary>
	public AuthenticateHandler Authenticator { get; set; }

	/// <summary>
	/// Whether BIND requests are served.
	/// </summary>
	public bool BindAllowed { get; set; }

	/// <summary>
	/// Opens a listening end point for a BIND request; a null result refuses it.
	/// </summary>
	public Func<EndPoint, CancellationToken, PendingConnection> BindRequestHandler { get; set; }

	/// <summary>
	/// Connects to the end point of a CONNECT request; a null result refuses it.
	/// </summary>
	public Func<EndPoint, Task<ConnectionInfo>> ConnectRequestHandler { get; set; }
}
