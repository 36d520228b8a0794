using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Holds a single typed parameter value and marshals it into a native parameter structure.
/// </summary>
/// <remarks>
/// It is only intended for internal usage.
/// </remarks>
[SecuritySafeCritical]
internal sealed class ParameterBuffer : IDisposable
{
	/// <summary>
	/// proxyStruct is built once; later calls return the cached copy that points into keepAlive.
	/// </summary>
	DsaStructures.NativeParameter proxyStruct;
	bool initialized;
	bool disposed;
	DsaStructures.KeyReference keepAlive;
	int dataLen;
	readonly DsaStructures.BlobKind kind;
	readonly object value;

	/// <summary>
	/// Initializes a new instance of the <b>ParameterBuffer</b> class.
	/// </summary>
	/// <param name="kind">The kind of the parameter.</param>
	/// <param name="value">The parameter value.</param>
	public ParameterBuffer(DsaStructures.BlobKind kind, object value)
	{
		this.kind = kind;
		this.value = value;
		this.initialized = false;
		this.keepAlive = null;
		this.dataLen = 0;
		this.disposed = false;
	}

	/// <summary>
	/// Gets the kind of the parameter.
	/// </summary>
	public DsaStructures.BlobKind Kind
	{
		get
		{
			ThrowIfDisposed();
			return kind;
		}
	}

	/// <summary>
	/// Gets the parameter value.
	/// </summary>
	public object Value
	{
		get
		{
			ThrowIfDisposed();
			return value;
		}
	}

	/// <summary>
	/// The returned structure points into memory owned by this instance, so it must not be used
	/// after Dispose.
	/// </summary>
	internal DsaStructures.NativeParameter ToNative()
	{
		ThrowIfDisposed();
		if(this.initialized)
			return this.proxyStruct;

		this.proxyStruct.Type = this.Kind;
		switch(this.Kind)
		{
			case DsaStructures.BlobKind.SecretPrepend:
			case DsaStructures.BlobKind.SecretAppend:
			case DsaStructures.BlobKind.HmacKey:
			case DsaStructures.BlobKind.TlsPrfLabel:
			case DsaStructures.BlobKind.TlsPrfSeed:
				// A value that is not a byte array gives null here, and AllocByteArray then throws
				// when it reads the length.
				byte[] ctBytes = this.Value as byte[];
				AllocByteArray(ctBytes);
				break;
			case DsaStructures.BlobKind.TlsPrfProtocol:
				// The value must be a boxed int, or the cast throws InvalidCastException.
				AllocInt32((int)this.Value);
				break;
			case DsaStructures.BlobKind.HashAlgorithm:
			case DsaStructures.BlobKind.KeyName:
				AllocString(this.Value.ToString());
				break;
			// Any other kind is rejected before memory is allocated, so nothing leaks for it.
			default:
				throw new ArgumentOutOfRangeException();
		}
		// Every case above sets keepAlive, so it is never null here.
		this.proxyStruct.DataBlob = this.keepAlive.DangerousGetHandle();
		this.proxyStruct.DataBlobCount = this.dataLen;
		this.initialized = true;

		return this.proxyStruct;
	}

	private void ThrowIfDisposed()
	{
		if(disposed)
		{
			throw new ObjectDisposedException(typeof(ParameterBuffer).FullName);
		}
	}

	// allocates native integer
	private void AllocInt32(int integer)
	{
		AllocByteArray(BitConverter.GetBytes(integer));
	}

	// allocates native array
	private void AllocByteArray(byte[] buffer)
	{
		// allocate memory for the value
		this.keepAlive = new DsaStructures.KeyReference(Marshal.AllocHGlobal(buffer.Length));
		// copy the value to unmanaged memory
		Marshal.Copy(buffer, 0, this.keepAlive.DangerousGetHandle(), buffer.Length);
		// storing the value's length
		this.dataLen = buffer.Length;
	}

	// allocates native unicode string
	private void AllocString(string name)
	{
		// allocate memory for the string
		this.keepAlive = new DsaStructures.KeyReference(MarshalHelpers.ToUnicodeHandle(name));	
		// storing the string's length including the terminator
		this.dataLen = Encoding.Unicode.GetByteCount(name) + 2;
	}

	/// <summary>
	/// Converts the parameter to its native structure.
	/// </summary>
	/// <param name="managedBuffer">The parameter to convert.</param>
	/// <returns>Returns the native structure of the parameter.</returns>
	public static implicit operator DsaStructures.NativeParameter(ParameterBuffer managedBuffer)
	{
		return managedBuffer.ToNative();
	}

	/// <summary>
	/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
	/// </summary>
	[SecuritySafeCritical]
	public void Dispose()
	{
		if(this.disposed)
			return;
		// no need to release a null handle
		if(this.initialized)
			this.keepAlive.Dispose();
		this.disposed = true;
	}
}
