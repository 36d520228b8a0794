/*
 * Defers an asynchronous action until RunAsync is called, then reports the outcome through a
 * result source: NoState on success, the thrown exception on failure.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// Wraps an asynchronous operation and reports its outcome to a result source.
/// </summary>
internal class TaskWrapper : IRecordCounter, IVisitable
{
	/// <summary>
	/// Result value set when the action finishes without error.
	/// </summary>
	public const int NoState = -1;

	public TaskWrapper(Func<Task> action, TaskCompleter<int> resultSource)
	{
		if (action == null)
			throw new ArgumentNullException(StringLookup.GetString(62646));

		Factory = action;
		ResultSource = resultSource;
	}

	public TaskWrapper(Func<Task> action)
		: this(action, new TaskCompleter<int>())
	{
	}

	private Func<Task> Factory { get; set; }

	public TaskCompleter<int> ResultSource { get; private set; }

	public async Task RunAsync()
	{
		try
		{
			await TaskExtensions2.ConfigureAwait(Factory(), false);
			ResultSource.TrySetResult(NoState);
		}
		catch (Exception ex)
		{
			ResultSource.TrySetException(ex);
		}
	}

	public virtual Task AcceptVisitor(IAsyncStream visitor)
	{
		return visitor.HandleAsync((IRecordCounter)this);
	}

	/// <summary>
	/// Lets a Func&lt;Task&gt; stand where a TaskWrapper is expected; each conversion builds a new
	/// wrapper with its own new result source.
	/// </summary>
	public static implicit operator TaskWrapper(Func<Task> func)
	{
		if (func == null)
			throw new ArgumentNullException(StringLookup.GetString(62646));

		return new TaskWrapper(func);
	}
}
