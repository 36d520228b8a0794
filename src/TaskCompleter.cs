/*
 * Couples one TaskCompletionSource<T> with the strategy that CompleterSelector<T> chose, so
 * callers complete the task without knowing which path is used. Each instance owns its own source,
 * while the strategy object is shared by all instances for the same T.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

	/// <summary>
	/// Wraps a TaskCompletionSource and completes it using the selected completion strategy.
	/// </summary>
	[DebuggerStepThrough]
	internal class TaskCompleter<T>
	{
		private readonly TaskCompletionSource<T> source;
		private readonly ITaskCompleter<T> completer;

		public TaskCompleter()
		{
			source = new TaskCompletionSource<T>();
			// Read once per instance, and this read triggers the selector's static setup on first
			// use of a given T.
			completer = CompleterSelector<T>.Completer;
		}

		public bool TrySetException(Exception exception)
		{
			return completer.TrySetException(exception, source);
		}

		/// <summary>
		/// The plural names route to the IEnumerable overloads of the strategy's exception methods.
		/// </summary>
		public bool TrySetExceptions(IEnumerable<Exception> exceptions)
		{
			return completer.TrySetException(exceptions, source);
		}

		public void SetException(Exception exception)
		{
			completer.SetException(exception, source);
		}

		public void SetExceptions(IEnumerable<Exception> exceptions)
		{
			completer.SetException(exceptions, source);
		}

		public bool TrySetResult(T result)
		{
			return completer.TrySetResult(result, source);
		}

		public void SetResult(T result)
		{
			completer.SetResult(result, source);
		}

		public void SetCanceled()
		{
			completer.SetCanceled(source);
		}

		public bool TrySetCanceled()
		{
			return completer.TrySetCanceled(source);
		}

		/// <summary>
		/// Gets the task controlled by this instance.
		/// </summary>
		public Task<T> Task
		{
			// Returns the same Task on every read, and it finishes only when one of the methods
			// above completes the source.
			get { return source.Task; }
		}
	}
