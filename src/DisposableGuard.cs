/*
 * Pairs a handshake message with an optional cipher state and ties disposal of that state to a
 * flag. The state is disposed only when the guard was built with transforming on and Reset has not
 * cleared the flag since. After disposal, reading Source or Pipeline or calling Reset throws.
 */
using System;

internal sealed class DisposableGuard : IDisposable
{
	private readonly HandshakeMessage2 source;
	private readonly Option<CipherState> pipeline;
	/// <summary>
	/// Set once by Dispose; any later Dispose call returns at the first check.
	/// </summary>
	bool disposed;
	private bool isDirty;

	public DisposableGuard(HandshakeMessage2 source, Option<CipherState> pipeline)
		: this(source, pipeline, false)
	{

	}

	public DisposableGuard(HandshakeMessage2 source, Option<CipherState> pipeline, bool transformEnabled)
	{
		if (source == null)
			throw new ArgumentNullException(StringLookup.GetString(64931));
		if (pipeline == null)
			throw new ArgumentNullException(StringLookup.GetString(60890));

		IsDirty = transformEnabled;
		this.source = source;
		// With transforming on, the guard works on the owning state (Unwrap) and disposes it;
		// otherwise it shares the caller's state and must not dispose it.
		this.pipeline = OptionExtensions.Select<CipherState, CipherState>(pipeline, s => transformEnabled ? s.Unwrap() : s);
		disposed = false;
	}

	public bool IsDirty
	{
		get => isDirty;
		private set => isDirty = value;
	}

	public HandshakeMessage2 Source
	{
		get
		{
			Check();
			return source;
		}
	}

	public Option<CipherState> Pipeline
	{
		get
		{
			Check();
			return pipeline;
		}
	}

	/// <summary>
	/// After this, Dispose marks the guard disposed without disposing the cipher state.
	/// </summary>
	public void Reset()
	{
		Check();
		IsDirty = false;
	}

	/// <inheritdoc />
	public void Dispose()
	{
		if (disposed)
			return;
		if (IsDirty)
		{
			// An empty Option takes the no-op branch, so a dirty guard with no state disposes
			// nothing.
			pipeline.Switch(s => s.Dispose(), () => { });
		}
		disposed = true;
	}

	private void Check()
	{
		if (disposed)
			ExceptionHelpers.ThrowDisposed(GetType());
	}
}
