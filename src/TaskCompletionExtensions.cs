using System.Threading.Tasks;

	/// <summary>
	/// Adds extension methods to TaskCompleter.
	/// </summary>
	internal static class TaskCompletionExtensions
	{
		/// <summary>
		/// Sets the TaskCompleter to consume a task's completion state.
		/// </summary>
		public static void SetResultFromTask<T, TDerived>(this TaskCompleter<T> tcs, Task<TDerived> task) where TDerived : T
		{
			if (tcs == null)
			{
				throw new System.ArgumentNullException("tcs");
			}

			if (task == null)
			{
				throw new System.ArgumentNullException("task");
			}

			// Only finished tasks are accepted, because the completion state is copied immediately
			// and never awaited.
			if (!task.IsCompleted)
			{
				throw new System.ArgumentException("task");
			}

			// A fault or cancellation takes priority. task.Result is read only after both are
			// ruled out, so reading it does not throw.
			if (tcs.TrySetFromTaskBase(task))
			{
				return;
			}

			// op finished
			tcs.TrySetResult(task.Result);
		}

		/// <summary>
		/// Sets the TaskCompleter to consume a task's completion state.
		/// </summary>
		public static void SetFromTask<T>(this TaskCompleter<T> tcs, Task task)
		{
			if (tcs == null)
			{
				throw new System.ArgumentNullException("tcs");
			}

			if (task == null)
			{
				throw new System.ArgumentNullException("task");
			}

			if (!task.IsCompleted)
			{
				throw new System.ArgumentException("task");
			}

			// A non-generic task has no value, so success completes with default(T).
			if (tcs.TrySetFromTaskBase(task))
			{
				return;
			}

			// op finished
			tcs.TrySetResult(default(T));
		}

		/// <summary>
		/// Extension methods for all TaskCompleter instances, that takes care of task completion state.
		/// </summary>
		private static bool TrySetFromTaskBase<T>(this TaskCompleter<T> iTCS, Task task)
		{
			// task errored
			if (task.IsFaulted)
			{
				// task will already catch aggregate exception for us
				iTCS.TrySetExceptions(task.Exception.InnerExceptions);
				return true;
			}

			// task cancelled
			if (task.IsCanceled)
			{
				iTCS.TrySetCanceled();
				return true;
			}

			return false;
		}
	}
