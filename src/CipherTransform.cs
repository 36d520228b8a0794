using System;

/// <summary>
/// Reads protected records through a decrypt transform: takes the static IV, the expected tag,
/// and moves the nonce forward per read sequence number.
/// </summary>
internal class CipherTransform : CipherTransformBase, AeadDecryptor2, CbcDecryptor, IPayloadHandler, ComponentBase, IDisposable
{
	private readonly IDecryptTransform _transform;

	public CipherTransform(IDecryptTransform transform) : base(transform)
	{
		_transform = transform;
	}

	public void Initialize(ValidatedKeyBlob iv)
	{
		EnsureNotDisposed();
		iv.EnsureValid();
		WriteOutput((Segment<byte>)iv);
	}

	public void Initialize(CipherKey iv)
	{
		EnsureNotDisposed();
		iv.ThrowIfInvalid();
		WriteOutput((Segment<byte>)iv);
	}

	public void SetExpectedTag(AuthenticationTag tag)
	{
		EnsureNotDisposed();
		_transform.SetTag(tag.Tag.Array, tag.Tag.Offset, tag.Tag.Count);
	}

	/// <summary>
	/// The nonce is the static IV XORed with the read sequence number, so each record gets its own.
	/// </summary>
	public void ApplySequence(ISequenced sequence)
	{
		EnsureNotDisposed();
		InputBuffer = BlockHelper.BuildBlock(OutputBuffer, InputBuffer, sequence.ReadSequence);
		Engine.SetNonce(InputBuffer.ToArray());
	}
}
