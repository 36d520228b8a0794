/*
 * Awaiter for a Task<T>. It rejects a null task at construction, schedules continuations through
 * AwaitHelpers with the stored context flag, and obtains the result through
 * TaskExtensions2.GetResult.
 */
using System;
using System.Threading.Tasks;
using System.Security.Permissions;


[HostProtection(SecurityAction.LinkDemand, Synchronization = true, ExternalThreading = true)]
struct ResultTaskAwaiter<T> : IActionQueue
{
	readonly Task<T> task;
	readonly bool continueOnCapturedContext;

	internal ResultTaskAwaiter(Task<T> task, bool continueOnCapturedContext)
	{
		if (task == null) throw new ArgumentNullException(StringLookup.GetString(58665));

		this.task = task;
		this.continueOnCapturedContext = continueOnCapturedContext;
	}

	public bool IsCompleted { get { return this.task.IsCompleted; } }

	public void OnCompleted(Action continuation)
	{
		AwaitHelpers.ScheduleContinuation(this.task, continuation, this.continueOnCapturedContext);
	}

	public T GetResult()
	{
		return TaskExtensions2.GetResult<T>(this.task);
	}
}
