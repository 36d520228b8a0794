using System;
using System.Threading;

// ReSharper disable once CheckNamespace
/// <summary>
/// A lock that is acquired without blocking and released by disposing a handle.
/// </summary>
internal class ReentrantLock
{
	private readonly object syncLock;
	private int lockCount;

	/// <summary>
	/// Whether this lock is currently held.
	/// </summary>
	public bool IsHeld { get { return this.lockCount > 0; } }

	/// <summary>
	/// Initializes new instance of the <see cref="ReentrantLock" /> class.
	/// </summary>
	public ReentrantLock()
	{
		this.syncLock = new object();
	}

	/// <summary>
	/// Acquires the lock without waiting for it.
	/// </summary>
	/// <returns><see cref="IDisposable" /> that should be disposed to release held lock.</returns>
	/// <exception cref="InvalidOperationException">If the lock is already held by another thread.</exception>
	public IDisposable Acquire()
	{
		IDisposable handle;
		if (!this.TryAcquire(out handle))
			throw new InvalidOperationException("Cannot get acquire a lock of the client context.");
		return handle;
	}

	public bool TryAcquire(out IDisposable lockHandle)
	{
		// TryEnter with no timeout returns at once; the owning thread can enter again, so the
		// count may exceed one.
		if (!System.Threading.Monitor.TryEnter(this.syncLock))
		{
			lockHandle = null;
			return false;
		}
		// The count changes only while the monitor is held, so IsHeld reflects the nesting depth.
		++this.lockCount;
		lockHandle = new LockReleaser(this);
		return true;
	}

	private void OnRelease()
	{
		--this.lockCount;
		// Exit must run on the thread that acquired the handle, or Monitor throws.
		System.Threading.Monitor.Exit(this.syncLock);
	}

	private class LockReleaser : IDisposable
	{
		private ReentrantLock info;

		public LockReleaser(ReentrantLock info)
		{
			this.info = info;
		}

		public void Dispose()
		{
			// Clearing the reference after release makes a second Dispose throw instead of exiting
			// the monitor twice.
			var info = this.info;
			if (info == null)
				throw new InvalidOperationException("Already released");
			info.OnRelease();
			this.info = null;
			GC.SuppressFinalize(this);
		}
	}
}
