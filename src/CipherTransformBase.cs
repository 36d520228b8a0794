using System;

/// <summary>
/// Shared part of the TLS 1.3 record encryptor (ByteSink) and decryptor (CipherTransform): holds
/// the AEAD transform, the static IV and the per-record nonce, and runs one record through the
/// transform.
/// </summary>
internal abstract class CipherTransformBase : IDisposable
{
	private readonly ICryptoTransformEx _engine;
	private BinaryBuffer _headerBuffer;
	private Segment<byte> _inputBuffer;
	private Segment<byte> _outputBuffer;
	private bool _disposed;

	protected CipherTransformBase(ICryptoTransformEx engine)
	{
		_engine = engine;
	}

	/// <summary>
	/// Both AEADs used by TLS 1.3 here (AES-GCM and ChaCha20-Poly1305) append a 16-byte tag.
	/// </summary>
	public ByteCount TagSize
	{
		get
		{
			EnsureNotDisposed();
			return new ByteCount(AeadTransformBase.TagSize);
		}
	}

	protected ICryptoTransformEx Engine
	{
		get { return _engine; }
	}

	/// <summary>
	/// The per-record nonce, rebuilt from the static IV and the sequence number for each record.
	/// </summary>
	protected Segment<byte> InputBuffer
	{
		get { return _inputBuffer; }
		set { _inputBuffer = value; }
	}

	/// <summary>
	/// The static IV set by Initialize.
	/// </summary>
	protected Segment<byte> OutputBuffer
	{
		get { return _outputBuffer; }
	}

	/// <summary>
	/// One 5-byte buffer per instance, reused for the additional data of every record.
	/// </summary>
	public BinaryBuffer CreateHeaderBuffer()
	{
		EnsureNotDisposed();
		if (_headerBuffer == null)
		{
			_headerBuffer = new BinaryBuffer(new byte[5]);
		}
		return _headerBuffer;
	}

	public void SetAdditionalData(AeadAdditionalData2 additionalData)
	{
		EnsureNotDisposed();
		_engine.SetAssociatedData(((Segment<byte>)additionalData).ToArray());
	}

	/// <summary>
	/// Runs the whole record through the transform; input and output may be the same segment.
	/// </summary>
	public void Process(Segment<byte> input, Segment<byte> output)
	{
		EnsureNotDisposed();
		_engine.TransformFinalBlock(input.Array, input.Offset, input.Count, output.Array, output.Offset);
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		_engine.Dispose();
		_disposed = true;
	}

	protected void WriteOutput(Segment<byte> iv)
	{
		_outputBuffer = iv;
	}

	protected void EnsureNotDisposed()
	{
		if (_disposed)
		{
			ExceptionHelpers.ThrowDisposed(GetType());
		}
	}
}
