using System;

/// <summary>
/// Services of a signed-in user: channel handlers by subsystem name, tunnels, and the user itself.
/// </summary>
internal interface ISshKeyStore
{
	object GetUser();

	/// <summary>
	/// On failure, the reason is returned through the error out parameter.
	/// </summary>
	ISshWriter CreateHandler(string subsystem, string command, out string error);

	/// <summary>
	/// Non-blocking form: returns whether the request was accepted and delivers the writer through
	/// the callback.
	/// </summary>
	bool TryConnect(string host, int port, Action<ISshWriter> callback);
}
