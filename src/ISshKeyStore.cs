using System;

internal interface ISshKeyStore
{
	object GetState();

	/// <summary>
	/// On failure, the reason is returned through the error out parameter.
	/// </summary>
	ISshWriter OpenWriter(string name, string type, out string error);

	/// <summary>
	/// Non-blocking form: returns whether the request was accepted and delivers the writer through
	/// the callback.
	/// </summary>
	bool TryOpenWriter(string name, int timeout, Action<ISshWriter> callback);
}
