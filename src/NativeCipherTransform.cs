/*
 * Runs block and final-block cipher transforms through a native transform delegate on the current
 * key handle and passes the chain buffer on every call. Block calls write into the caller's
 * output. The final block first asks for the output size, then allocates exactly that many bytes
 * and transforms into them. Arrays are pinned for each native call and unpinned in finally blocks.
 */
using System;
using System.Security;

[SecuritySafeCritical]
internal class NativeCipherTransform : BcryptTransformBase {
	public NativeCipherTransform(CipherOperationParams parameters) : base(parameters) {
	}

	protected override int TransformBlockCore(byte[] input, int inOffset, int inCount, byte[] output, int outOffset) {
		return TransformCore(input, inOffset, inCount, output, outOffset);
	}


	protected override byte[] TransformFinalBlockCore(byte[] input, int inOffset, int inCount) {
		int size = GetOutputSize(input, inOffset, inCount);
		byte[] result = new byte[size];
		TransformCore(input, inOffset, inCount, result, 0);
		return result;
	}


	/// <summary>
	/// Calls the delegate with a zero output pointer and a zero length, and takes the count placed
	/// in cbOutput as the needed output size.
	/// </summary>
	private int GetOutputSize(byte[] input, int inOffset, int inCount) {
		var inputSpan = new PinnedByteArraySpan(input, inOffset, inCount);
		try {
			int cbOutput;
			uint value = TransformDelegate.Invoke(CurrentKeyHandle, inputSpan.GetPointer(), inputSpan.Length, new DsaStructures.KeyReference(IntPtr.Zero), ChainBuffer, GetChainBufferLength(), IntPtr.Zero, 0, out cbOutput, 0);
			DsaStructures.ThrowOnError(value);
			return cbOutput;

		} finally {
			inputSpan.Unpin();
		}
	}

	/// <summary>
	/// Returns 0 without pinning anything or calling native code when
	/// PlatformChecks.IsEmptyTransform reports the pair as empty. GetOutputBuffer may return a
	/// different array and offset; in that case the whole buffer is copied into output starting at
	/// outOffset.
	/// </summary>
	private int TransformCore(byte[] input, int inOffset, int inCount, byte[] output, int outOffset) {
		if (PlatformChecks.IsEmptyTransform(input, output))
			return 0;

		var outputInfo = GetOutputBuffer(input, inOffset, inCount, output, outOffset);
		var buffer = outputInfo.Item1;
		var bufferOffset = outputInfo.Item2;

		var inputSpan = new PinnedByteArraySpan(input, inOffset, inCount);
		var outputSpan = new PinnedByteArraySpan(buffer, bufferOffset);
		try {
			int cbResult;
			uint value = TransformDelegate.Invoke(CurrentKeyHandle, inputSpan.GetPointer(), inputSpan.Length, new DsaStructures.KeyReference(IntPtr.Zero), ChainBuffer, GetChainBufferLength(), outputSpan.GetPointer(), outputSpan.Length, out cbResult, 0);
			DsaStructures.ThrowOnError(value);

			// ugly work around
			if (!ReferenceEquals(buffer, output))
				buffer.CopyTo(output, outOffset);

			return cbResult;

		} finally {
			inputSpan.Unpin();
			outputSpan.Unpin();
		}
	}

	private int GetChainBufferLength() {
		return (this.ChainBuffer != null) ? this.ChainBuffer.Length : 0;
	}
}
