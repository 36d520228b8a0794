/*
 * Wraps a stream and forwards every read, write, seek and length call to it, while a release step
 * drops the reference and closes the wrapped stream unless asked to leave it open. Once released
 * the reference is null, so each forwarded member throws ObjectDisposedException instead of
 * reaching a closed stream. CancellableStream adds a cancellation source on top. Flush, Read,
 * Seek, SetLength, Write, ReadByte and WriteByte run through Invoke, which refuses to start after
 * cancellation and turns a failure raised after cancellation into the factory's exception. Nested
 * state classes carry call arguments to private helpers that make the base calls.
 */
using System;
using System.IO;
using Rebex;

internal class NonClosingStream : StreamBase {
	/// <summary>
	/// When true, release only drops the reference and leaves closing the wrapped stream to its
	/// owner.
	/// </summary>
	private readonly bool leaveOpen;
	/// <summary>
	/// Null marks the wrapper as released; ReleaseResources is the only code that clears it.
	/// </summary>
	private System.IO.Stream innerStream;
	/// <summary>
	/// Every forwarded member reads the stream through here, so after release each throws
	/// ObjectDisposedException rather than touching the wrapped stream.
	/// </summary>
	protected System.IO.Stream InnerStream {
		get {
			return GetInnerStream();
		}
	}
	/// <summary>
	/// Reads the field directly, so unlike the other members it still answers after release instead
	/// of throwing.
	/// </summary>
	internal bool IsDisposed {
		get {
			return null == innerStream;
		}
	}
	internal void CheckNotDisposed() {
		GetInnerStream();
	}
	private System.IO.Stream GetInnerStream() {
		System.IO.Stream stream = innerStream;
		if (null == stream) {
			throw new System.ObjectDisposedException(null, StringLookup.GetString(32429));
		}
		return stream;
	}
	public NonClosingStream(System.IO.Stream stream) : this(stream, false) {
	}
	/// <summary>
	/// A null stream is rejected here, which keeps innerStream non-null until release.
	/// </summary>
	public NonClosingStream(System.IO.Stream stream, bool leaveOpen) {
		if( (null == stream)) {
		throw new System.ArgumentNullException(StringLookup.GetString(35934));
		}
		this.innerStream = stream;
		this.leaveOpen = leaveOpen;
	}
	public override bool CanRead {
		get {
			return this.InnerStream.CanRead;
		}
	}
	public override bool CanSeek {
		get {
			return this.InnerStream.CanSeek;
		}
	}
	public override bool CanWrite {
		get {
			return this.InnerStream.CanWrite;
		}
	}
	public override void Flush() {
		this.InnerStream.Flush();
	}
	public override long Length {
		get {
			return this.InnerStream.Length;
		}
	}
	public override long Position {
		get {
			return this.InnerStream.Position;
		}
		set {
			this.InnerStream.Position = value;
		}
	}
	public override int Read(byte[] buffer, int offset, int count) {
		return this.InnerStream.Read(buffer, offset, count);
	}
	public override long Seek(long offset, System.IO.SeekOrigin origin) {
		return this.InnerStream.Seek(offset, origin);
	}
	public override void SetLength(long value) {
		this.InnerStream.SetLength(value);
	}
	public override void Write(byte[] buffer, int offset, int count) {
		this.InnerStream.Write(buffer, offset, count);
	}
	public override int ReadByte() {
		return this.InnerStream.ReadByte();
	}
	public override void WriteByte(byte value) {
		this.InnerStream.WriteByte(value);
	}
	/// <summary>
	/// The field is cleared before Close, so a second call finds null and does nothing; the wrapped
	/// stream is closed at most once, and not at all when leaveOpen is true.
	/// </summary>
	protected override void ReleaseResources() {
		System.IO.Stream stream = innerStream;
		if (null != stream) {
			innerStream = null;
			if (!leaveOpen) {
				stream.Close();
			}
		}
	}
}
internal class CancellableStream : NonClosingStream {
	/// <summary>
	/// Given null when cancellation is found before an operation starts, or the caught exception
	/// when an operation fails after cancellation; whatever it returns is thrown.
	/// </summary>
	private readonly System.Func<System.Exception, System.Exception> exceptionFactory;
	/// <summary>
	/// Can be shared with the caller; when none is passed a private one is created, so Cancel then
	/// affects only this stream.
	/// </summary>
	private readonly System.Threading.CancellationTokenSource cancellationSource;
	public bool IsCancelled {
		get {
			return this.cancellationSource.IsCancellationRequested;
		}
	}
	public CancellableStream(System.IO.Stream stream, System.Threading.CancellationTokenSource cancellationSource, System.Func<System.Exception, System.Exception> exceptionFactory) : this(stream, false, cancellationSource, exceptionFactory) {
	}
	public CancellableStream(System.IO.Stream stream, bool leaveOpen, System.Threading.CancellationTokenSource cancellationSource, System.Func<System.Exception, System.Exception> exceptionFactory) : base(stream, leaveOpen) {
		if( (null == exceptionFactory)) {
		throw new System.ArgumentNullException(StringLookup.GetString(35928));
		}
		this.exceptionFactory = exceptionFactory;
		this.cancellationSource = cancellationSource ?? new System.Threading.CancellationTokenSource();
	}
	/// <summary>
	/// Disposal is checked first, so a released stream throws ObjectDisposedException even when
	/// cancellation was also requested.
	/// </summary>
	private void ThrowIfCancelled() {
		this.CheckNotDisposed();
		if (this.IsCancelled) {
			throw this.exceptionFactory(null);
		}
	}
	public void Cancel() {
		this.CheckNotDisposed();
		this.cancellationSource.Cancel();
	}
	/// <summary>
	/// The base value is read before the cancellation test so a released stream still throws; a
	/// cancelled one reports false whatever the wrapped stream allows.
	/// </summary>
	public override bool CanRead {
		get {
			bool canRead = base.CanRead;
			if (this.IsCancelled) {
				return false;
			}
			return canRead;
		}
	}
	public override bool CanSeek {
		get {
			bool canSeek = base.CanSeek;
			if (this.IsCancelled) {
				return false;
			}
			return canSeek;
		}
	}
	public override bool CanWrite {
		get {
			bool canWrite = base.CanWrite;
			if (this.IsCancelled) {
				return false;
			}
			return canWrite;
		}
	}
	/// <summary>
	/// Length and the Position getter skip the cancellation check, so they keep answering after
	/// Cancel.
	/// </summary>
	public override long Length {
		get {
			return base.Length;
		}
	}
	public override long Position {
		get {
			return base.Position;
		}
		// Checked for cancellation but not routed through Invoke, so a failure from the wrapped
		// stream here is never passed to exceptionFactory.
		set {
			this.ThrowIfCancelled();
			base.Position = value;
		}
	}
	public override void Flush() {
		this.Invoke(new System.Action(this.FlushCore));
	}
	public override int Read(byte[] buffer, int offset, int count) {
		return this.Invoke<int>(new ReadState(this, buffer, offset, count).Execute);
	}
	/// <summary>
	/// Holds Read's arguments so Invoke can take a parameterless delegate; Execute reaches the base
	/// Read through BaseRead, since a nested class cannot make a base call on its owner and calling
	/// Owner.Read would loop back into Invoke.
	/// </summary>
	private sealed class ReadState {
		public CancellableStream Owner;
		public byte[] buffer;
		public int offset;
		public int count;
		public ReadState(CancellableStream owner, byte[] buffer, int offset, int count) {
			this.Owner = owner;
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;
		}
		public int Execute() {
			return this.Owner.BaseRead(this.buffer, this.offset, this.count);
		}
	}
	public override long Seek(long offset, System.IO.SeekOrigin origin) {
		return this.Invoke<long>(new SeekState(this, offset, origin).Execute);
	}
	private sealed class SeekState {
		public CancellableStream Owner;
		public long offset;
		public System.IO.SeekOrigin origin;
		public SeekState(CancellableStream owner, long offset, System.IO.SeekOrigin origin) {
			this.Owner = owner;
			this.offset = offset;
			this.origin = origin;
		}
		public long Execute() {
			return this.Owner.BaseSeek(this.offset, this.origin);
		}
	}
	public override void SetLength(long value) {
		this.Invoke(new SetLengthState(this, value).Execute);
	}
	private sealed class SetLengthState {
		public CancellableStream Owner;
		public long length;
		public SetLengthState(CancellableStream owner, long length) {
			this.Owner = owner;
			this.length = length;
		}
		public void Execute() {
			this.Owner.BaseSetLength(this.length);
		}
	}
	public override void Write(byte[] buffer, int offset, int count) {
		this.Invoke(new WriteState(this, buffer, offset, count).Execute);
	}
	private sealed class WriteState {
		public CancellableStream Owner;
		public byte[] buffer;
		public int offset;
		public int count;
		public WriteState(CancellableStream owner, byte[] buffer, int offset, int count) {
			this.Owner = owner;
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;
		}
		public void Execute() {
			this.Owner.BaseWrite(this.buffer, this.offset, this.count);
		}
	}
	public override int ReadByte() {
		return this.Invoke<int>(new System.Func<int>(this.ReadByteCore));
	}
	public override void WriteByte(byte value) {
		this.Invoke(new WriteByteState(this, value).Execute);
	}
	private sealed class WriteByteState {
		public CancellableStream Owner;
		public byte value;
		public WriteByteState(CancellableStream owner, byte value) {
			this.Owner = owner;
			this.value = value;
		}
		public void Execute() {
			this.Owner.BaseWriteByte(this.value);
		}
	}
	/// <summary>
	/// Refuses to start once cancelled. If the operation throws and cancellation was requested
	/// meanwhile, the factory's exception replaces it, with the original passed in; otherwise the
	/// original is rethrown with its stack trace kept. An operation that succeeds after Cancel
	/// still returns its result.
	/// </summary>
	private T0 Invoke<T0>(System.Func<T0> operation) {
		this.ThrowIfCancelled();
		try {
			return operation();
		} catch( System.Exception ex) {
			if (this.IsCancelled) {
				throw this.exceptionFactory(ex);
			}
			throw;
		}
	}
	private void Invoke(System.Action operation) {
		this.ThrowIfCancelled();
		try {
			operation();
		} catch( System.Exception ex) {
			if (this.IsCancelled) {
				throw this.exceptionFactory(ex);
			}
			throw;
		}
	}
	private void BaseFlush() {
		base.Flush();
	}
	private void FlushCore() {
		this.BaseFlush();
	}
	private int BaseRead(byte[] buffer, int offset, int count) {
		return base.Read(buffer, offset, count);
	}
	private long BaseSeek(long offset, System.IO.SeekOrigin origin) {
		return base.Seek(offset, origin);
	}
	private void BaseSetLength(long value) {
		base.SetLength(value);
	}
	private void BaseWrite(byte[] buffer, int offset, int count) {
		base.Write(buffer, offset, count);
	}
	private int BaseReadByte() {
		return base.ReadByte();
	}
	private int ReadByteCore() {
		return this.BaseReadByte();
	}
	private void BaseWriteByte(byte value) {
		base.WriteByte(value);
	}
}
