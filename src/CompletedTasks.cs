using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Shared already-finished tasks and small helpers for starting, combining and delaying tasks,
/// including the Begin/End pair that exposes a task as an IAsyncResult.
/// </summary>
internal static class CompletedTasks
{
	/// <summary>
	/// A task that has already run to completion.
	/// </summary>
	public static readonly Task Completed = Task.FromResult<object>(null);

	/// <summary>
	/// A finished task whose result is 0.
	/// </summary>
	public static readonly Task<int> Zero = Task.FromResult(0);

	public static readonly Task<bool> TrueTask = Task.FromResult(true);

	public static readonly Task<bool> FalseTask = Task.FromResult(false);

	/// <summary>
	/// Set while safe mode is on (see SyncGate).
	/// </summary>
	public static bool IsSafeMode { get; set; }

	/// <summary>
	/// Does nothing; calling it makes sure the shared tasks above have been created.
	/// </summary>
	public static void EnsureInitialized()
	{
	}

	/// <summary>
	/// Called after safe mode has been switched on.
	/// </summary>
	public static void OnSafeModeEntered()
	{
	}

	/// <summary>
	/// Called after safe mode has been switched off.
	/// </summary>
	public static void OnSafeModeExited()
	{
	}

	public static Task<T> FromResult<T>(T value)
	{
		return Task.FromResult(value);
	}

	/// <summary>
	/// Runs the function on the thread pool.
	/// </summary>
	public static Task<T> Run<T>(Func<T> function)
	{
		return Task.Run(function);
	}

	public static Task Delay(int millisecondsDelay)
	{
		return Task.Delay(millisecondsDelay);
	}

	/// <summary>
	/// A task that completes after the delay, or ends canceled when the token is canceled first.
	/// </summary>
	public static Task Delay(int millisecondsDelay, CancellationToken cancellationToken)
	{
		return Task.Delay(millisecondsDelay, cancellationToken);
	}

	/// <summary>
	/// A task that completes when all the given tasks have completed.
	/// </summary>
	public static Task WhenAll(params Task[] tasks)
	{
		return Task.WhenAll(tasks);
	}

	/// <summary>
	/// Runs the function on the thread pool and returns the running operation as an IAsyncResult
	/// carrying state; the callback, if any, is called once the operation has finished.
	/// </summary>
	public static IAsyncResult BeginInvoke<T>(Func<T> function, AsyncCallback callback, object state)
	{
		var source = new TaskCompletionSource<T>(state);
		Run(function).ContinueWith(task =>
		{
			source.TryCompleteFromTaskResult<T, T>(task);
			if (callback != null)
			{
				callback(source.Task);
			}
		}, TaskScheduler.Default);
		return source.Task;
	}

	/// <summary>
	/// Waits for an operation started by BeginInvoke and returns its result; an exception thrown by
	/// the function is rethrown as is.
	/// </summary>
	public static T EndInvoke<T>(IAsyncResult asyncResult)
	{
		return TaskExtensions2.GetResult((Task<T>)asyncResult);
	}
}
