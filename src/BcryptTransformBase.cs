using System;
using System.Security.Cryptography;

/// <summary>
/// Provides an abstract base for implementors of a <see cref="ICryptoTransform"/>.
/// Helps with the assignment of Input/OutputBlockSizes in construction, and has a virtual Dispose (from IDispose).
/// </summary>
[System.Security.SecuritySafeCritical]
internal abstract class BcryptTransformBase : ICryptoTransform, IDisposable
{
	private readonly BcryptAlgorithmHandle algorithmHandle;

	/// <summary>
	/// Chosen once from the direction: decryption uses one native entry point and encryption the
	/// other.
	/// </summary>
	private readonly DsaStructures.TransformFunction transformFunction;
	private readonly byte[] key;
	private readonly int blockSizeBytes;
	private readonly BlockMode direction;
	private bool disposed;
	private int inputBlockSize;
	private byte[] chainBuffer;
	private DsaStructures.KeyHandle keyHandle;
	private int outputBlockSize;
	private byte[] scratchBuffer;

	protected abstract int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

	protected abstract byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount);

	/// <summary>
	/// Initializes a new instance of the <see cref="BcryptTransformBase" /> class.
	/// </summary>
	/// <param name="args">The set of arguments passed into this algorithm.</param>
	protected BcryptTransformBase(CipherOperationParams args)
	{
		if (args == null) throw new ArgumentNullException(StringLookup.GetString(88294));

		transformFunction = (args.Direction == BlockMode.Decrypt) ? new DsaStructures.TransformFunction(DsaStructures.DecryptBuffer) : new DsaStructures.TransformFunction(DsaStructures.EncryptBuffer);
		// CreateKeyHandle builds the native key from these bytes.
		key = args.Key;
		blockSizeBytes = args.BlockSize;
		chainBuffer = args.Iv;
		// The chaining buffer starts as the IV from args and is handed to the GCM context when
		// that context is built.
		disposed = false;

		// ALGORITHM HANDLE
		algorithmHandle = args.SafeKeyHandle;

		// Must run after algorithmHandle is assigned, because with no explicit size the block
		// length is read from that handle.
		InitializeBlockSizes(args.OptionalValue);
		// Creating the key needs Key and BlockSizeBytes, so it has to follow those
		// assignments.
		CreateKeyHandle();

		direction = args.Direction;
	}

	public DsaStructures.TransformFunction TransformDelegate
	{
		get
		{
			ThrowIfDisposed();
			return transformFunction;
		}
	}

	public BcryptAlgorithmHandle AlgorithmHandle
	{
		get
		{
			ThrowIfDisposed();
			return algorithmHandle;
		}
	}

	public byte[] Key
	{
		get
		{
			ThrowIfDisposed();
			return key;
		}
	}

	public int BlockSizeBytes
	{
		get
		{
			ThrowIfDisposed();
			return blockSizeBytes;
		}
	}

	public byte[] ChainBuffer
	{
		get
		{
			ThrowIfDisposed();
			return chainBuffer;
		}
		
		set
		{
			ThrowIfDisposed();
			chainBuffer = value;
		}
	}

	public DsaStructures.KeyHandle CurrentKeyHandle
	{
		get
		{
			ThrowIfDisposed();
			return keyHandle;
		}
	}

	public BlockMode Direction
	{
		get
		{
			ThrowIfDisposed();
			return direction;
		}
	}

	/// <summary>
	/// Gets the input block size.
	/// </summary>
	/// <value>The input block size.</value>
	public int InputBlockSize
	{
		get
		{
			ThrowIfDisposed();
			return inputBlockSize;
		}
		private set
		{
			ThrowIfDisposed();
			inputBlockSize = value;
		}
	}

	/// <summary>
	/// Gets the output block size.
	/// </summary>
	/// <value>The output block size.</value>
	public int OutputBlockSize
	{
		get
		{
			ThrowIfDisposed();
			return outputBlockSize;
		}
		private set
		{
			ThrowIfDisposed();
			outputBlockSize = value;
		}
	}

	/// <summary>
	/// Gets a value indicating whether the current transform can process a multiple blocks.
	/// </summary>
	/// <value><b>true</b> if more than one block at a time can be processed; otherwise, <b>false</b>.</value>
	public bool CanTransformMultipleBlocks
	{
		get
		{
			ThrowIfDisposed();
			return true;
		}
	}

	/// <summary>
	/// Gets a value indicating whether the current transform can be reused.
	/// </summary>
	/// <value><b>true</b> if the current transform can be reused; otherwise, <b>false</b>.</value>
	public bool CanReuseTransform
	{
		get
		{
			ThrowIfDisposed();
			return true;
		}
	}

	/// <summary>
	/// Transforms the specified region of the input byte array and copies the resulting
	/// transform to the specified region of the output byte array.
	/// </summary>
	/// <param name="inputBuffer">The input for which to compute the transform.</param>
	/// <param name="inputOffset">The offset into the input byte array from which to begin using data.</param>
	/// <param name="inputCount">The number of bytes in the input byte array to use as data.</param>
	/// <param name="outputBuffer">The output to which to write the transform.</param>
	/// <param name="outputOffset">The offset into the output byte array from which to begin writing data.</param>
	/// <returns>
	/// The number of bytes written.
	/// </returns>
	/// <exception cref="ObjectDisposedException">
	/// The method was called after being disposed.
	/// </exception>
	public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(inputBuffer, StringLookup.GetString(88208), inputOffset, StringLookup.GetString(88196), inputCount, StringLookup.GetString(88248));
		// Only the output offset is checked here, over the rest of the buffer; whether enough room
		// is left is not checked at this point.
		CoreUtilities.ValidateBufferRange(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);

		return TransformBlockCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
	}

	/// <summary>
	/// Transforms the specified region of the specified byte array.
	/// </summary>
	/// <param name="inputBuffer">The input for which to compute the transform.</param>
	/// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
	/// <param name="inputCount">The number of bytes in the byte array to use as data.</param>
	/// <returns>
	/// The computed transform.
	/// </returns>
	/// <exception cref="ObjectDisposedException">
	/// The method was called after being disposed.</exception>
	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(inputBuffer, StringLookup.GetString(88208), inputOffset, StringLookup.GetString(88196), inputCount, StringLookup.GetString(88248));

		return TransformFinalBlockCore(inputBuffer, inputOffset, inputCount);
	}

	/// <summary>
	/// Releases all resources used by the transform.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
			return;

		// be sure to call Dispose(bool) with true so managed resources are released
		Dispose(true);
		// Set after Dispose(true) finishes, so if releasing a handle throws, a later Dispose call
		// tries again.
		disposed = true;
	}

	public bool IsEncrypting()
	{
		ThrowIfDisposed();
		return Direction == BlockMode.Encrypt;
	}

	public bool IsDecrypting()
	{
		ThrowIfDisposed();
		return Direction == BlockMode.Decrypt;
	}

	/// <summary>
	/// Called by the <see cref="Dispose()"/> method.
	/// </summary>
	/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>
	protected virtual void Dispose(bool disposing)
	{
		// if disposing is true, get rid of the managed resource
		if (disposing)
		{
			// Captured into a local so the null check and the Dispose call both act on the same
			// reference.
			DsaStructures.KeyHandle localkh = keyHandle;
			localkh?.Dispose();

			algorithmHandle?.Dispose();
		}
	}

	protected void ThrowIfDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().FullName);
	}

	protected Tuple<byte[], int> GetOutputBuffer(byte[] ctBuffer, int ctOffset, int ctCount, byte[] ptBuffer, int ptOffset)
	{
		// Different arrays cannot overlap, so the caller's buffer can be written directly.
		bool inPlace = object.ReferenceEquals(ctBuffer, ptBuffer);
		if (!inPlace)
			return Tuple.Create(ptBuffer, ptOffset);

		// overlapping in-place ranges are transformed through a temporary buffer
		bool overlap = DsaBlobUtil.RangesOverlap(ctOffset, ctCount, ptOffset);
		// When input and output ranges share bytes, output goes to a scratch buffer first so
		// unread input is not overwritten mid-call.
		byte[] buffer = overlap ? GetScratchBuffer(ctCount) : ptBuffer;
		int offset = overlap ? 0 : ptOffset;
		return Tuple.Create(buffer, offset);
	}

	private void InitializeBlockSizes(int? blockSize)
	{
		// An explicit size wins; otherwise the block length is read from the native algorithm as
		// an integer property.
		int size = blockSize ?? DsaBlobUtil.GetIntProperty(StringLookup.GetString(88237), (DsaStructures.AlgorithmHandle)AlgorithmHandle);

		InputBlockSize = OutputBlockSize = size;
	}

	private void CreateKeyHandle()
	{
		keyHandle = DsaBlobUtil.AllocateBuffer(AlgorithmHandle);
		uint ntStatus = DsaStructures.GenerateSymmetricKey((DsaStructures.AlgorithmHandle)AlgorithmHandle, out keyHandle, keyHandle.KeyObject, keyHandle.KeyObjectLength, Key, BlockSizeBytes, 0);
		DsaStructures.ThrowOnError(ntStatus);
	}

	private byte[] GetScratchBuffer(int minSize)
	{
		// allocate a buffer big enough to hold all the transformed data
		if (scratchBuffer == null || scratchBuffer.Length < minSize)
			scratchBuffer = new byte[minSize];

		return scratchBuffer;
	}
}
