/*
 * Tracks one global request awaiting its reply. The request and reply mode are fixed at
 * construction, and the completion flag is set under a private lock by SetResponse, which also
 * stores the reply data, or by SetFailed. A caller polling IsCompleted can then read Response.
 */
using System;
using System.Threading;

internal class PendingGlobalRequest
{
	private readonly object syncRoot;

	private readonly GlobalRequestMessage request;

	private readonly GlobalRequestReplyMode type;

	private bool completed;

	private object[] response;

	/// <summary>
	/// Read under the same lock the setters take, so a waiting thread sees the flag once either
	/// setter has run.
	/// </summary>
	public bool IsCompleted
	{
		get
		{
			bool lockTaken = false;
			object obj = null;
			bool result;
			try
			{
				Monitor.Enter(obj = this.syncRoot, ref lockTaken);
				result = this.completed;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
			return result;
		}
	}

	public object[] Response => this.response;

	public GlobalRequestMessage Request => this.request;

	public GlobalRequestReplyMode Type => this.type;

	public PendingGlobalRequest(GlobalRequestMessage request, GlobalRequestReplyMode type)
	{
		this.syncRoot = new object();
		this.request = request;
		this.type = type;
	}

	/// <summary>
	/// Stores the reply data and marks the request complete in one locked step.
	/// </summary>
	public void SetResponse(RequestSuccessMessage message)
	{
		bool lockTaken = false;
		object obj = null;
		try
		{
			Monitor.Enter(obj = this.syncRoot, ref lockTaken);
			this.response = message.ResponseData;
			this.completed = true;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(obj);
			}
		}
	}

	/// <summary>
	/// Marks completion without touching Response, leaving it as it was, which is null unless a
	/// response was set earlier.
	/// </summary>
	public void SetFailed()
	{
		bool lockTaken = false;
		object obj = null;
		try
		{
			Monitor.Enter(obj = this.syncRoot, ref lockTaken);
			this.completed = true;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(obj);
			}
		}
	}
}
