using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Runs data through a native algorithm and returns the final block.
/// </summary>
[SecuritySafeCritical]
class BcryptTransform : IDisposable
{
	readonly AlgorithmName algorithmName;
	/// <summary>
	/// Initializes a new instance of the <see cref="BcryptTransform"/> class.
	/// </summary>
	/// <param name="algorithmName">The algorithm name.</param>
	public BcryptTransform(AlgorithmName algorithmName)
	{
		if (algorithmName == null)
			throw new ArgumentNullException(StringLookup.GetString(83903));

		this.algorithmName = algorithmName;
	}
	#region IDisposable Members
	/// <summary>
	/// Releases the resources.
	/// </summary>
	public void Dispose()
	{
	}
	#endregion
	/// <summary>
	/// Processes the buffer.
	/// </summary>
	/// <param name="buffer">The buffer.</param>
	/// <returns></returns>
	public byte[] Decrypt(byte[] buffer)
	{
		if (buffer == null)
			throw new ArgumentNullException(StringLookup.GetString(75063));

		using (BcryptAlgorithmHandle algorithm = new BcryptAlgorithmHandle(algorithmName))
		{
			// The native object needs caller-owned memory of the size the algorithm reports; the
			// block is freed when the using scope ends.
			int objLength = DsaBlobUtil.GetIntProperty(DsaStructures.ObjectLengthProperty, algorithm);
			using (DsaStructures.KeyReference memoryBlock = new DsaStructures.KeyReference(Marshal.AllocHGlobal(objLength)))
			{
				DsaStructures.NativeKeyHandle encryptor;
				uint statusCode = DsaStructures.CreateObject(algorithm, out encryptor, memoryBlock, objLength, null, 0, 0u);
				DsaStructures.ThrowOnError(statusCode);

				using (encryptor)
				{
					// A zero-length buffer is still processed, so empty input yields the output
					// for no data.
					statusCode = DsaStructures.ProcessData(encryptor, buffer, buffer.Length, 0u);
					DsaStructures.ThrowOnError(statusCode);

					byte[] blockLength = new byte[4];
					int size = 0;
					// The output length is read from the object rather than fixed, so the returned
					// array always matches the algorithm's output size.
					statusCode = DsaStructures.GetProperty(encryptor, StringLookup.GetString(75053), blockLength, blockLength.Length, ref size, 0);
					DsaStructures.ThrowOnError(statusCode);

					int count = BitConverter.ToInt32(blockLength, 0);
					byte[] counterBlock = new byte[count];
					// Finishing consumes the object, so each call must create a new one as above.
					statusCode = DsaStructures.FinishObject(encryptor, counterBlock, count, 0u);
					DsaStructures.ThrowOnError(statusCode);
					return counterBlock;
				}
			}
		}
	}
}
