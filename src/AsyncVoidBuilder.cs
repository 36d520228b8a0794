/*
 * Method builder for async void methods. There is no task, so its only state is the
 * SynchronizationContext current at Create, which decides how an unhandled exception escapes.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Security.Permissions;
using System.Runtime.CompilerServices;


[HostProtection(SecurityAction.LinkDemand, Synchronization = true, ExternalThreading = true)]
[DebuggerStepThrough()]
struct AsyncVoidBuilder
{
	SynchronizationContext context;

	public static AsyncVoidBuilder Create()
	{
		AsyncVoidBuilder builder;

		builder.context = SynchronizationContext.Current;

		return builder;
	}
	public void AwaitOnCompleted(IAsyncStateMachine awaiter)
	{
	}
	public void SetResult()
	{
	}
	public void SetException(Exception exception)
	{
		// With a captured context, the exception is posted back to it and rethrown there with its
		// stack kept; otherwise it propagates from SetException to whoever resumed the state
		// machine.
		if (this.context != null)
		{
			this.context.Post((state) => { ExceptionRethrower.RethrowPreservingStack(exception); }, null);
		}
		else
		{
			throw exception;
		}
	}

	[DebuggerStepThrough()]
	public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
	{
		stateMachine.MoveNext();
	}
}
