using System;

/// <summary>
/// Adds description, creation time and byte counters for monitoring.
/// </summary>
internal interface ISshStreamEx : ISshStream
{
	string Description
	{
		get;
	}

	System.DateTime CreatedAt
	{
		get;
	}

	long BytesReceived
	{
		get;
	}

	long BytesSent
	{
		get;
	}

	void AttachHandler(ISshWriter writer, string name);

	ISshWriter Writer
	{
		get;
	}
}
