using System;
using System.Text;

/// <summary>
/// Encapsulates a native handle to the algorithm used to perform the cryptography operations.
/// </summary>
[System.Security.SecuritySafeCritical]
internal sealed class BcryptAlgorithmHandle : IDisposable
{
	// handle to the algorithm
	private readonly DsaStructures.AlgorithmHandle handle;
	private readonly AlgorithmName algorithm;

	private bool disposed;

	public BcryptAlgorithmHandle(AlgorithmName algorithm)
		: this(algorithm, 0)
	{
	}

	public BcryptAlgorithmHandle(AlgorithmName algorithm, uint flags)
	{
		this.algorithm = algorithm;
		// Opening failure is reported by the status check below, so no object is left holding a
		// failed handle.
		uint ntStatus = DsaStructures.OpenAlgorithm(out handle, algorithm.PrimaryName, null, flags); // null uses the default provider instance
		DsaStructures.ThrowOnError(ntStatus);

		// The variant is set only once the handle is open, because the property is written onto
		// that handle.
		ApplyVariant();
		disposed = false;
	}

	public void Dispose()
	{
		if (disposed)
			return;
		
		DisposeCore(true);
		disposed = true;
	}

	public static implicit operator DsaStructures.AlgorithmHandle(BcryptAlgorithmHandle algorithm)
	{
		return algorithm.handle;
	}

	/// <summary>
	/// Sets the algorithm variant as a property of the handle, when the algorithm name has one.
	/// </summary>
	private void ApplyVariant()
	{
		if (!algorithm.HasVariant())
			return;

		// Encoded as UTF-16 from the terminated form, so the byte length passed includes the
		// terminator.
		byte[] value = Encoding.Unicode.GetBytes(algorithm.VariantTerminated);

		uint ntStatus = DsaStructures.SetProperty(handle, StringLookup.GetString(84787), value, value.Length, 0);
		DsaStructures.ThrowOnError(ntStatus);
	}

	private void DisposeCore(bool disposing)
	{
		if (disposing)
		{
			// Only the native handle is released; the same object used again afterwards still
			// hands out that released handle through the implicit conversion.
			handle.Dispose();
		}
	}
}
