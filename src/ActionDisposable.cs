/*
 * Wraps a callback so that Dispose runs it at most once, even across threads.
 */
using System;
using System.Threading;

class ActionDisposable : IDisposable
{
	private Action action;

	public ActionDisposable(Action action)
	{
		if (action == null)
			throw new ArgumentNullException(StringLookup.GetString(127223));

		this.action = action;
	}

	public void Dispose()
	{
		// Atomically taking the action and leaving null means only the first caller gets it; later
		// calls return.
		Action obj = Interlocked.Exchange<Action>(ref this.action, null);
		if (obj == null)
			return;
		obj();
	}
}
