/*
 * Awaitable wrapper around a Task<T>. GetAwaiter returns a copy of itself, and completion checks,
 * continuation scheduling and result retrieval all pass through to a ResultTaskAwaiter built with
 * the chosen context flag.
 */
using System;
using System.Threading.Tasks;

struct ResultAwaiter<T> : IActionQueue, System.Runtime.CompilerServices.INotifyCompletion
{
	ResultTaskAwaiter<T> awaiter;

	internal ResultAwaiter(Task<T> task, bool continueOnCapturedContext)
	{
		awaiter = new ResultTaskAwaiter<T>(task,continueOnCapturedContext);
	}

	public ResultAwaiter<T> GetAwaiter()
	{
		return this;
	}

	public bool IsCompleted { get { return awaiter.IsCompleted; } }

	public void OnCompleted(Action continuation)
	{
		awaiter.OnCompleted(continuation);
	}

	public T GetResult()
	{
		return awaiter.GetResult();
	}
}
