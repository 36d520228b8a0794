using System;

/// <summary>
/// Read ExitCode only after the channel has completed. Wait takes a timeout and returns whether it
/// finished.
/// </summary>
internal interface ISshChannel
{
	int ExitCode
	{
		get;
	}

	bool IsRunning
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

	event EventHandler Completed;
}
