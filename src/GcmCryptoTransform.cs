using System;

/// <summary>
/// Represents an authenticated (GCM) cryptographic transformation with tag and associated data support.
/// </summary>
[System.Security.SecuritySafeCritical]
internal class GcmCryptoTransform : BcryptTransformBase, IEncryptTransform, IDecryptTransform, ICryptoTransformEx
{
	private const string NotCompletedMessage = "Crypto transformation is not completed.";
	private const string UnexpectedTagSizeMessage = "Unexpected size of the AuthTag.";

	private readonly int tagLength;
	private byte[] associatedData;
	private CipherContext context;
	private byte[] tag;
	/// <summary>
	/// Always 16; TagLengthBytes returns this, not tagLength, so a tag of any length from 1 to 16
	/// passes validation.
	/// </summary>
	private readonly int maxTagLength;
	private byte[] ivBuffer;
	/// <summary>
	/// True between operations; EnsureContext clears it on the first block and TransformFinalBlock
	/// sets it again, so tag, associated data and chain buffer can only change between messages.
	/// </summary>
	private bool idle;

	public GcmCryptoTransform(GcmCipherConfig message)
		: base(message)
	{
		if (message == null)
			throw new ArgumentNullException(StringLookup.GetString(88225));

		// ASSOCIATED DATA
		associatedData = message.AssociatedData;

		// MAX TAG SIZE
		maxTagLength = 16;

		// TAG SIZE
		tagLength = message.TagSize;

		// TAG BUFFER
		tag = PrepareTagBuffer(message.Tag);

		// Begins idle so the caller can set the tag and associated data before the first block.
		MarkIdle();
	}

	public int TagLengthBytes
	{
		get
		{
			ThrowIfDisposed();
			return maxTagLength;
		}
	}

	public byte[] Tag
	{
		get
		{
			ThrowIfDisposed();
			ThrowIfBusy();
			return tag;
		}
		private set
		{
			tag = value;
		}
	}

	public byte[] AssociatedData
	{
		get
		{
			ThrowIfDisposed();
			return associatedData;
		}
		private set
		{
			associatedData = value;
		}
	}

	public virtual void SetTag(byte[] value, int offset, int count)
	{
		ThrowIfDisposed();
		ThrowIfBusy();
		CoreUtilities.ValidateBufferRange(value, offset, count);
		// The tag is copied out of the caller's array, so later changes to that array do not
		// affect the stored tag.
		byte[] tag = ByteArrayUtilities.Slice(value, offset, count);
		if (!IsValidTag(tag))
			throw new ArgumentException(StringLookup.GetString(20084), StringLookup.GetString(88389));
		Tag = tag;
	}

	public virtual void SetNonce(byte[] value)
	{
		ThrowIfDisposed();
		ThrowIfBusy();
		if (value == null)				
			throw new ArgumentNullException(StringLookup.GetString(88421));

		ChainBuffer = value;
	}

	public virtual void SetAssociatedData(byte[] value)
	{
		ThrowIfDisposed();
		ThrowIfBusy();
		AssociatedData = value;
	}

	/// <summary>
	/// Transforms the specified region of the specified byte array and completes the transformation.
	/// </summary>
	/// <param name="inputBuffer">The input for which to compute the transform.</param>
	/// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
	/// <param name="inputCount">The number of bytes in the byte array to use as data.</param>
	/// <param name="outputBuffer">The output to which to write the transform.</param>
	/// <param name="outputOffset">The offset into the output byte array from which to begin writing data.</param>
	/// <returns>
	/// The number of bytes written.
	/// </returns>
	/// <exception cref="ObjectDisposedException">
	/// The method was called after being disposed.
	/// </exception>
	public virtual int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		ThrowIfDisposed();
		if (outputBuffer == null) throw new ArgumentNullException(StringLookup.GetString(88351));
		CoreUtilities.ValidateBufferRangeDetailed(inputBuffer, StringLookup.GetString(88208), inputOffset, StringLookup.GetString(88196), inputCount, StringLookup.GetString(88248));
		CoreUtilities.ValidateBufferRange(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);

		try
		{
			// The context is made ready before Finish so a message with no earlier TransformBlock
			// calls still has a context to close.
			EnsureContext();
			// Finish is called before the last transform so the native call treats this input as
			// the end of the message and completes the tag.
			context.Finish();
			int count = RunTransform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			// Reads the tag back only when encrypting; when decrypting the tag buffer already
			// given to the context is left as the stored tag.
			CaptureTag();
			return count;
		}
		finally
		{
			// Runs even if the transform throws, so the next call starts a new context instead of
			// continuing a failed one.
			MarkIdle();
		}
	}

	public virtual int CopyTag(byte[] outputBuffer, int outputOffset)
	{
		ThrowIfDisposed();
		ThrowIfBusy();
		if (outputBuffer == null) throw new ArgumentNullException(StringLookup.GetString(20084));
		if (outputOffset < 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(7007));
		int remainingSpaceInByteArray = outputBuffer.Length - outputOffset;

		// Copies at most tagLength bytes and never past the end of the buffer; for example with 10
		// bytes left and a 16-byte tag, 10 are copied and 10 is returned.
		int numberOfBytesToCopy = Math.Min(remainingSpaceInByteArray, tagLength);
		Array.Copy(Tag, 0, outputBuffer, outputOffset, numberOfBytesToCopy);
		return numberOfBytesToCopy;
	}

	protected override int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		EnsureIvBuffer();
		return RunTransform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
	}

	/// <summary>
	/// Performs the actual transform of the entire input buffer and returns a byte array containing the output.
	/// </summary>
	/// <param name="inputBuffer">The input for which to compute the transform.</param>
	/// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
	/// <param name="inputCount">The number of bytes in the byte array to use as data.</param>
	/// <returns>
	/// A byte array containing the transformed bytes.
	/// </returns>
	protected override byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		// the output can never exceed size of the input...
		// for input 0 bytes the output may be 0 bytes as well
		byte[] outputBuffer = new byte[inputCount];
		TransformFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
		return outputBuffer;
	}

	/// <summary>
	/// Gets whether no transformation is in progress.
	/// </summary>
	/// <returns><b>True</b> if the transform is idle; otherwise, <b>false</b>.</returns>
	protected bool IsIdle()
	{
		return idle;
	}

	/// <summary>
	/// Marks the transform as idle.
	/// </summary>
	protected void MarkIdle()
	{
		idle = true;
	}

	/// <summary>
	/// Marks the transform as busy.
	/// </summary>
	protected void MarkBusy()
	{
		idle = false;
	}

	protected bool IsBusy()
	{
		return !IsIdle();
	}

	/// <summary>
	/// Called by the <see cref="BcryptTransformBase.Dispose()"/> method.
	/// </summary>
	/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>
	protected override void Dispose(bool disposing)
	{
		// if disposing is true, get rid of the managed resource
		if (disposing)
		{
			context?.Dispose();
		}
		base.Dispose(disposing);
	}

	private int RunTransform(byte[] ctBuffer, int ctOffset, int ctCount, byte[] ptBuffer, int ptOffset)
	{
		var buffers = GetOutputBuffer(ctBuffer, ctOffset, ctCount, ptBuffer, ptOffset);
		byte[] pt = buffers.Item1;
		int ptLoc = buffers.Item2;

		PinnedByteArraySpan ct = new PinnedByteArraySpan(ctBuffer, ctOffset, ctCount);
		PinnedByteArraySpan @out = new PinnedByteArraySpan(pt, ptLoc);

		try
		{
			int count = InvokeTransform(ref ct, ref @out);

			// a temporary buffer was used -> copy the bytes to the user-allocated buffer 
			if (!object.ReferenceEquals(pt, ptBuffer))
				pt.CopyTo(ptBuffer, ptOffset);

			return count;
		}
		finally
		{
			// Both spans are unpinned even when the native call fails, so the managed arrays are
			// not left pinned.
			ct.Unpin();
			@out.Unpin();
		}
	}

	private void CaptureTag()
	{
		if (!IsEncrypting()) return;
		Tag = context.ReadTag();
	}

	private int InvokeTransform(ref PinnedByteArraySpan inputBuffer, ref PinnedByteArraySpan outputBuffer)
	{
		EnsureContext();

		int count;
		uint ntStatus = TransformDelegate(CurrentKeyHandle, inputBuffer.GetPointer(), inputBuffer.Length, (DsaStructures.KeyReference)context, ivBuffer, GetIvBufferLength(),
			outputBuffer.GetPointer(), outputBuffer.Length, out count, 0);
		// A failing native status is handed to the status check straight after the call, before
		// count is used.
		DsaStructures.ThrowOnError(ntStatus);
		return count;
	}

	private int GetIvBufferLength()
	{
		return ivBuffer != null ? ivBuffer.Length : 0;
	}

	private void EnsureIvBuffer()
	{
		if (ivBuffer == null)
			ivBuffer = CreateIvBuffer();
	}

	private byte[] PrepareTagBuffer(byte[] value)
	{
		// A supplied tag of 1 to 16 bytes is kept as is.
		if (IsValidTag(value))
			return value;

		// When encrypting, a missing or bad-length value is passed on unchanged, null included.
		if (IsEncrypting())
			return value;

		// When decrypting with no usable tag, a zeroed buffer of tagLength bytes holds the slot
		// until SetTag supplies the real tag.
		return new byte[tagLength];
	}

	private bool IsValidTag(byte[] value)
	{
		return value != null && IsValidTagLength(value.Length);
	}

	private bool IsValidTagLength(int len)
	{
		// checks only that tag is set and has a size that is supported for tag
		return len > 0 && len <= TagLengthBytes;
	}

	private byte[] CreateIvBuffer()
	{
		// Sized to the input block size, so the IV buffer's length always matches the block length
		// used for this transform.
		return new byte[InputBlockSize];
	}
	
	private void EnsureContext()
	{
		// The first call of a message disposes the previous message's context and marks the
		// transform busy; later calls within the same message keep the existing context.
		if (IsIdle())
		{
			CipherContext previous = context;
			previous?.Dispose();

			context = null;
			MarkBusy();
		}

		if (context == null)
			context = new CipherContext(ChainBuffer, tag, TagLengthBytes, AssociatedData);
	}

	private void ThrowIfBusy()
	{
		if (IsBusy())
			throw new InvalidOperationException(StringLookup.GetString(88338));
	}
}
