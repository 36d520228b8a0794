/*
 * Adapts a Task to the IAsyncResult pattern while carrying a state object chosen by the caller.
 * Completion, the wait handle and synchronous completion are read from the task through its own
 * IAsyncResult implementation. AsyncState returns the stored object instead of the task's own
 * state, and Task exposes the wrapped task.
 */
using System;
using System.Threading.Tasks;

internal class TaskAsyncResult : IAsyncResult
{
	private readonly IAsyncResult _asyncResult;
	private readonly Task _task;
	private readonly object _asyncState;

	public TaskAsyncResult(Task task, object asyncState)
	{
		if (task == null)
			throw new ArgumentNullException(StringLookup.GetString(58665));

		_task = task;
		_asyncState = asyncState;
		_asyncResult = task;
	}

	#region Implementation of IAsyncResult

	public bool IsCompleted => _asyncResult.IsCompleted;

	public System.Threading.WaitHandle AsyncWaitHandle => _asyncResult.AsyncWaitHandle;

	public object AsyncState => _asyncState;

	public bool CompletedSynchronously => _asyncResult.CompletedSynchronously;

	#endregion

	public Task Task => _task;
}
