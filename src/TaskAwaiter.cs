/*
 * Counterpart of ResultTaskAwaiter for a plain Task. A null task is rejected at construction,
 * OnCompleted goes through AwaitHelpers.ScheduleContinuation, and GetResult waits on the task
 * through TaskExtensions2.WaitUnwrapped and produces no value.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Permissions;

[HostProtection(SecurityAction.LinkDemand, Synchronization = true, ExternalThreading = true)]
[DebuggerStepThrough()]
struct TaskAwaiter : IActionQueue
{
	readonly Task task;
	readonly bool continueOnCapturedContext;

	internal TaskAwaiter(Task task, bool continueOnCapturedContext)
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

	public void GetResult()
	{
		TaskExtensions2.WaitUnwrapped(this.task);
	}
}
