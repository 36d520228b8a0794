/*
 * Picks, once for each result type, the strategy used to complete a TaskCompletionSource<T>.
 * CompletionProbe sets a process-wide flag in its static constructor. CompleterSelector<T> reads
 * that flag to choose between SyncCompleter<T>, which calls the source's own methods, and
 * AsyncCompleter<T>, which routes each call through TaskCompletionSourceExtensions. Both
 * strategies are stateless singletons that receive the source on every call, so a single instance
 * can serve any number of tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

	/// <summary>
	/// Determines whether tasks are completed directly.
	/// </summary>
	internal class CompletionProbe
	{
		private static bool isDirect;

		/// <summary>
		/// Runs before IsDirect is first read, so readers see the value from DetectDirect rather
		/// than the field's default.
		/// </summary>
		static CompletionProbe()
		{
			IsDirect = DetectDirect();
		}

		public static bool IsDirect
		{
			get { return isDirect; }
			private set { isDirect = value; }
		}

		private static bool DetectDirect()
		{
			// Returns false unconditionally, so IsDirect stays false and CompleterSelector<T>
			// picks AsyncCompleter<T> for every T.
			return false;
		}

		public CompletionProbe()
		{
		}
	}

	/// <summary>
	/// Selects the completion strategy for a result type.
	/// </summary>
	internal class CompleterSelector<T> : CompletionProbe
	{
		/// <summary>
		/// Each closed generic type has its own copy of this field, so CompleterSelector&lt;int&gt;
		/// and CompleterSelector&lt;string&gt; each hold their own strategy, set once.
		/// </summary>
		private static ITaskCompleter<T> completer;

		static CompleterSelector()
		{
			// Reading IsDirect forces CompletionProbe's static constructor to run first if it has
			// not run yet, so the choice always uses the detected flag.
			Completer = IsDirect ? SyncCompleter<T>.SyncInstance : AsyncCompleter<T>.AsyncInstance;
		}

		public static ITaskCompleter<T> Completer
		{
			get { return completer; }
			private set { completer = value; }
		}

		public CompleterSelector()
		{
		}
	}

	/// <summary>
	/// Completes tasks through the shared completion helpers.
	/// </summary>
	internal class AsyncCompleter<T> : ITaskCompleter<T>
	{
		/// <summary>
		/// There is one shared instance for each T, and it holds no state, because the source
		/// arrives as an argument on every call.
		/// </summary>
		private static ITaskCompleter<T> instance = new AsyncCompleter<T>();

		public static ITaskCompleter<T> AsyncInstance
		{
			get { return instance; }
		}

		/// <summary>
		/// Every member forwards to TaskCompletionSourceExtensions, passing the source first and
		/// the value second.
		/// </summary>
		public bool TrySetResult(T result, TaskCompletionSource<T> source)
		{
			return TaskCompletionSourceExtensions.TryComplete<T>(source, result);
		}

		public void SetResult(T result, TaskCompletionSource<T> source)
		{
			TaskCompletionSourceExtensions.Complete<T>(source, result);
		}

		public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source)
		{
			return TaskCompletionSourceExtensions.TryFailAll<T>(source, exceptions);
		}

		public bool TrySetException(Exception exception, TaskCompletionSource<T> source)
		{
			return TaskCompletionSourceExtensions.TryFail<T>(source, exception);
		}

		public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source)
		{
			TaskCompletionSourceExtensions.FailAll<T>(source, exceptions);
		}

		public void SetException(Exception exception, TaskCompletionSource<T> source)
		{
			TaskCompletionSourceExtensions.Fail<T>(source, exception);
		}

		public void SetCanceled(TaskCompletionSource<T> source)
		{
			TaskCompletionSourceExtensions.Cancel<T>(source);
		}

		public bool TrySetCanceled(TaskCompletionSource<T> source)
		{
			return TaskCompletionSourceExtensions.TryCancel<T>(source);
		}

		public AsyncCompleter()
		{
		}
	}

	/// <summary>
	/// Completes tasks directly on the TaskCompletionSource.
	/// </summary>
	internal class SyncCompleter<T> : ITaskCompleter<T>
	{
		private static ITaskCompleter<T> instance = new SyncCompleter<T>();

		public static ITaskCompleter<T> SyncInstance
		{
			get { return instance; }
		}

		public bool TrySetResult(T result, TaskCompletionSource<T> source)
		{
			// The Try methods return false when the source is already completed, while the Set
			// counterparts throw InvalidOperationException in that case.
			return source.TrySetResult(result);
		}

		public void SetResult(T result, TaskCompletionSource<T> source)
		{
			source.SetResult(result);
		}

		public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source)
		{
			return source.TrySetException(exceptions);
		}

		public bool TrySetException(Exception exception, TaskCompletionSource<T> source)
		{
			return source.TrySetException(exception);
		}

		public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source)
		{
			source.SetException(exceptions);
		}

		public void SetException(Exception exception, TaskCompletionSource<T> source)
		{
			source.SetException(exception);
		}

		public bool TrySetCanceled(TaskCompletionSource<T> source)
		{
			return source.TrySetCanceled();
		}

		public void SetCanceled(TaskCompletionSource<T> source)
		{
			source.SetCanceled();
		}

		public SyncCompleter()
		{
		}
	}
