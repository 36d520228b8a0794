/*
 * Awaitable for a plain Task that returns itself from GetAwaiter and forwards every call to a
 * TaskAwaiter built with the given context flag.
 */
using System;
using System.Threading.Tasks;

struct VoidAwaiter : IActionQueue, System.Runtime.CompilerServices.INotifyCompletion
{
	TaskAwaiter awaiter;

	internal VoidAwaiter(Task task, bool continueOnCapturedContext)
	{
		awaiter = new TaskAwaiter(task, continueOnCapturedContext);
	}

	public VoidAwaiter GetAwaiter()
	{
		return this;
	}

	public bool IsCompleted { get { return awaiter.IsCompleted; } }

	public void OnCompleted(Action continuation)
	{
		awaiter.OnCompleted(continuation);
	}

	public void GetResult()
	{
		awaiter.GetResult();
	}
}
