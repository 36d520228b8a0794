using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Permissions;

[HostProtection(SecurityAction.LinkDemand, Synchronization = true, ExternalThreading = true)]
[DebuggerStepThrough()]
struct AsyncTaskBuilder
{
	TaskCompletionSource<object> source;

	public static AsyncTaskBuilder Create()
	{
		AsyncTaskBuilder builder;

		builder.source = new TaskCompletionSource<object>();

		return builder;
	}

	public System.Threading.Tasks.Task Task { get { return this.source.Task; } }

	public void AwaitOnCompleted(IResource awaiter)
	{
	}
	
	public void SetResult()
	{
		this.source.SetResult(null);
	}
	/// <summary>
	/// Cancellation exceptions put the task in the Canceled state instead of Faulted, so callers
	/// see cancellation rather than an error.
	/// </summary>
	public void SetException(Exception exception)
	{
		if (exception is OperationCanceledException)
		{
			this.source.SetCanceled();
		}
		else
		{
			this.source.SetException(exception);
		}
	}

	[DebuggerStepThrough()]
	public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IResource
	{
		stateMachine.__nd3bff2f46df9d97c71c9e1e2();
	}
}
