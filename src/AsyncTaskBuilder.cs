/*
 * Method builder for async methods that return a plain Task, backed by a TaskCompletionSource of
 * object. Start runs the state machine synchronously, and each await registers the machine's
 * MoveNext through the awaiter's IActionQueue.OnCompleted until SetResult or SetException
 * completes the task.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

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

	public void AwaitOnCompleted(IAsyncStateMachine awaiter)
	{
	}

	/// <summary>
	/// The state machine is boxed so the continuation resumes the copy that holds the saved
	/// awaiter and state.
	/// </summary>
	public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
		where TAwaiter : IActionQueue
		where TStateMachine : IAsyncStateMachine
	{
		IAsyncStateMachine boxed = stateMachine;
		awaiter.OnCompleted(boxed.MoveNext);
	}
	
	public void SetResult()
	{
		// The object result is never read; null only signals completion.
		this.source.SetResult(null);
	}
	public void SetException(Exception exception)
	{
		// As in the result builder, OperationCanceledException cancels the task instead of
		// faulting it.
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
	public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
	{
		stateMachine.MoveNext();
	}
}
