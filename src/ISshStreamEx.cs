using System;

/// <summary>
/// Adds the handler, creation time and byte counters for monitoring.
/// </summary>
internal interface ISshStreamEx : ISshStream
{
	string HandlerName
	{
		get;
	}

	System.DateTime CreatedUtc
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

	ISshWriter Handler
	{
		get;
	}
}
