/*
 * Method builder for async methods that return a value. The result surfaces through a
 * TaskCompletionSource task, Start runs the state machine synchronously up to its first
 * suspension, and SetResult or SetException then complete that task.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Permissions;
using System.Runtime.CompilerServices;



[HostProtection(SecurityAction.LinkDemand, Synchronization = true, ExternalThreading = true)]
[DebuggerStepThrough()]
struct AsyncResultBuilder<TResult>
{
	TaskCompletionSource<TResult> source;

	public static AsyncResultBuilder<TResult> Create()
	{
		AsyncResultBuilder<TResult> builder;

		builder.source = new TaskCompletionSource<TResult>();

		return builder;
	}

	public System.Threading.Tasks.Task<TResult> Task { get { return this.source.Task; } }

	public void AwaitOnCompleted(IAsyncStateMachine awaiter)
	{
	}

	public void SetResult(TResult result)
	{
		source.SetResult(result);
	}
	public void SetException(Exception exception)
	{
		// Cancellation exceptions mark the task canceled rather than faulted, so awaiters observe
		// a canceled task instead of an error.
		if (exception is OperationCanceledException)
		{
			this.source.SetCanceled();
		}
		else
		{
			this.source.SetException(exception);
		}
	}
	public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
	{
		stateMachine.MoveNext();
	}
}
