using System;

/// <summary>
/// Read ExitCode only after the channel has closed. Wait takes a timeout and returns whether it
/// finished.
/// </summary>
internal interface ISshChannel
{
	int ExitCode
	{
		get;
	}

	bool IsClosed
	{
		get;
	}

	void Start();

	bool Wait(int timeout);

	void Stop();

	/// <summary>
	/// Abort is the forced counterpart of Stop.
	/// </summary>
	void Abort();

	event EventHandler Closed;
}
