/*
 * Completes a TaskCompletionSource passed in on each call, so one completer can serve any number
 * of sources.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal interface ITaskCompleter<T>
{
	/// <summary>
	/// Try variants report success as a bool, while Set variants return void.
	/// </summary>
	bool TrySetResult(T result, TaskCompletionSource<T> source);

	void SetResult(T result, TaskCompletionSource<T> source);

	/// <summary>
	/// Each exception method has a single-exception overload and a many-exception overload.
	/// </summary>
	bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);

	bool TrySetException(Exception exception, TaskCompletionSource<T> source);

	void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);

	void SetException(Exception exception, TaskCompletionSource<T> source);

	bool TrySetCanceled(TaskCompletionSource<T> source);

	void SetCanceled(TaskCompletionSource<T> source);
}
