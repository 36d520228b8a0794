/*
 * Registers await continuations on a task, optionally running them through the
 * SynchronizationContext that is current when they are registered. The static constructor prepares
 * CompletedTasks before first use.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

static class AwaitHelpers
{
	static AwaitHelpers()
	{
		CompletedTasks.EnsureInitialized();
	}

	internal static void ScheduleContinuation(Task task, Action continuation, bool continueOnCapturedContext)
	{
		if (task != null)
		{
		}
		else
		{
			throw new ArgumentNullException(StringLookup.GetString(58665));
		}

		if (continuation != null)
		{
			// The context is captured now, at registration, not when the task finishes. With no
			// current context, or with the flag false, the continuation runs directly inside the
			// task continuation.
			SynchronizationContext context = continueOnCapturedContext ? SynchronizationContext.Current : null;

			Action<Task> action;
			if (context != null)
			{
				action = _ => PostToContext(context, continuation);
			}
			else
			{
				action = _ => continuation();
			}
			TaskExtensions2.ContinueWithAction(task, action);
		}
		else
		{
			throw new ArgumentNullException(StringLookup.GetString(125552));
		}
	}

	static void PostToContext(SynchronizationContext context, Action continuation)
	{
		context.Post(_ => continuation(), null);
	}
}
