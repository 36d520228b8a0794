/*
 * Holds the five secrets of one key schedule stage and clears them on disposal; after Dispose,
 * every property throws through CheckDisposed.
 */
using System;

/// <summary>
/// Holds the secrets of one key schedule stage.
/// </summary>
internal sealed class KeySet : IDisposable
{
	/// <summary>
	/// transform holds the binder secret and counter holds the resumption secret, and the
	/// constructor validates neither.
	/// </summary>
	private BinderSecret transform;
	private ResumptionSecret counter;
	private bool disposed;
	private BaseSecret keyState;
	private ClientSecret macState;
	private ServerSecret chainState;

	/// <summary>
	/// Only the base secret and the client secret must be valid; the server, binder and resumption
	/// secrets may be defaults, as in the early stage.
	/// </summary>
	public KeySet(BaseSecret keyState, ClientSecret macState, ServerSecret chainState, BinderSecret transform, ResumptionSecret counter)
	{
		if (!keyState.IsValid)
			throw new ArgumentException(StringLookup.GetString(58322));
		if (!macState.IsValid)
			throw new ArgumentException(StringLookup.GetString(58311));
		this.keyState = keyState;
		this.macState = macState;
		this.chainState = chainState;
		this.transform = transform;
		this.counter = counter;
	}

	public BaseSecret KeyState
	{
		get
		{
			this.CheckDisposed();
			return this.keyState;
		}
	}

	public ClientSecret MacState
	{
		get
		{
			this.CheckDisposed();
			return this.macState;
		}
	}

	public ServerSecret ChainState
	{
		get
		{
			this.CheckDisposed();
			return this.chainState;
		}
	}

	public BinderSecret Transform
	{
		get
		{
			this.CheckDisposed();
			return this.transform;
		}
	}

	public ResumptionSecret Counter
	{
		get
		{
			this.CheckDisposed();
			return this.counter;
		}
	}

	/// <summary>
	/// Resets every field to its default before setting the flag, so a second call returns at once.
	/// </summary>
	public void Dispose()
	{
		if (this.disposed)
			return;
		this.keyState = default(BaseSecret);
		this.macState = default(ClientSecret);
		this.chainState = default(ServerSecret);
		this.transform = default(BinderSecret);
		this.counter = default(ResumptionSecret);
		this.disposed = true;
	}

	private void CheckDisposed()
	{
		if (this.disposed)
			ExceptionHelpers.ThrowDisposed(this.GetType());
	}
}
