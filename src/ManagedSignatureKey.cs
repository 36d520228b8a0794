using System;
using System.Security;
using System.Runtime.InteropServices;
using Rebex.Security.Certificates;

/// <summary>
/// Encapsulates a signature hash algorithm and a key size for native calls.
/// </summary>
/// <remarks>
/// This class is intended for internal use only.
/// </remarks>
[SecuritySafeCritical]
internal class ManagedSignatureKey : IDisposable
{
	readonly SignatureHashAlgorithm hashAlgName;
	readonly int keySize;
	readonly Func<DsaStructures.NativeSignatureKeyInfo> struct_func;
	readonly Func<IntPtr> struct_ptr_func;
	bool disposed;
	DsaStructures.KeyReference keepAlive;
	DsaStructures.KeyReference keepAlive2;

	/// <summary>
	/// Initializes a new instance of the <b>ManagedSignatureKey</b> class with the specified signature hash algorithm and key size.
	/// </summary>
	/// <param name="hashAlgorithm">The signature hash algorithm to use.</param>
	/// <param name="keySize">The key size.</param>
	public ManagedSignatureKey(SignatureHashAlgorithm hashAlgorithm, int keySize)
	{
		this.hashAlgName = hashAlgorithm;
		this.keySize = keySize;
		struct_func = serializeStruct;
		// Memoizing means the name string is allocated at most once per instance.
		struct_func = DelegateExtensions.MemoizeOnce(struct_func);
		struct_ptr_func = serializeStructToPtr;
		struct_ptr_func = DelegateExtensions.MemoizeOnce(struct_ptr_func);
		this.disposed = false;
	}

	/// <summary>
	/// Gets the signature hash algorithm.
	/// </summary>
	/// <value>A <b>SignatureHashAlgorithm</b> that represents the signature hash algorithm.</value>
	public SignatureHashAlgorithm Algorithm
	{
		get
		{
			ThrowIfDisposed();
			return this.hashAlgName;
		}
	}

	/// <summary>
	/// Gets the key size.
	/// </summary>
	/// <value>A <b>Int32</b> that represents the key size.</value>
	public int KeySize
	{
		get
		{
			return this.keySize;
		}
	}

	/// <summary>
	/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
	/// </summary>
	[SecuritySafeCritical]
	public void Dispose()
	{
		if(disposed)
			return;
		// no need to release a null handle
		if(this.keepAlive != null)
			this.keepAlive.Dispose();
		if(this.keepAlive2 != null)
			this.keepAlive2.Dispose();
		this.disposed = true;
	}

	/// <summary>
	/// Gets the native structure that represents the signature hash algorithm and key size.
	/// </summary>
	public DsaStructures.NativeSignatureKeyInfo GetInfo()
	{
		ThrowIfDisposed();
		return struct_func();
	}

	/// <summary>
	/// Converts the instance to its native structure.
	/// </summary>
	/// <param name="managedInfo">The instance to convert.</param>
	/// <returns>Returns the native structure.</returns>
	/// <exception cref="System.ArgumentNullException"><paramref name="managedInfo"/> is <b>null</b> (<b>Nothing</b> in Visual Basic).</exception>
	public static implicit operator DsaStructures.NativeSignatureKeyInfo(ManagedSignatureKey managedInfo)
	{
		if(managedInfo == null)
			throw new ArgumentNullException(StringLookup.GetString(75669));

		return managedInfo.GetInfo();
	}

	/// <summary>
	/// Converts the instance to a pointer to its native structure.
	/// </summary>
	/// <param name="managedInfo">The instance to convert.</param>
	/// <returns>Returns an <b>IntPtr</b> to the native structure.</returns>
	/// <exception cref="System.ArgumentNullException"><paramref name="managedInfo"/> is <b>null</b> (<b>Nothing</b> in Visual Basic).</exception>
	public static implicit operator IntPtr(ManagedSignatureKey managedInfo)
	{
		if(managedInfo == null)
			throw new ArgumentNullException(StringLookup.GetString(75669));

		return managedInfo.GetInfoPointer();
	}

	/// <summary>
	/// Converts the instance to the handle that owns its native structure.
	/// </summary>
	/// <param name="managedInfo">The instance to convert.</param>
	/// <returns>Returns the handle of the native structure.</returns>
	/// <exception cref="System.ArgumentNullException"><paramref name="managedInfo"/> is <b>null</b> (<b>Nothing</b> in Visual Basic).</exception>
	public static implicit operator DsaStructures.KeyReference(ManagedSignatureKey managedInfo)
	{
		if(managedInfo == null)
			throw new ArgumentNullException(StringLookup.GetString(75669));

		// Forces allocation so the returned handle is never null; disposing this instance releases
		// that handle too.
		managedInfo.GetInfoPointer();
		return managedInfo.keepAlive2;
	}

	/// <summary>
	/// Gets a pointer to the native structure.
	/// </summary>
	/// <returns>An <b>IntPtr</b> to the native structure.</returns>
	public IntPtr GetInfoPointer()
	{
		ThrowIfDisposed();
		return struct_ptr_func();
	}

	// serializes the whole structure
	private DsaStructures.NativeSignatureKeyInfo serializeStruct()
	{
		performKeyStartup();
		DsaStructures.NativeSignatureKeyInfo pStruct = new DsaStructures.NativeSignatureKeyInfo();
		pStruct.Name = keepAlive.DangerousGetHandle();
		// The key size is copied as given; no range check is made.
		pStruct.signatureSize = this.KeySize;
		return pStruct;
	}

	private void ThrowIfDisposed()
	{
		if(this.disposed)
			throw new ObjectDisposedException(this.GetType().FullName);
	}

	// initialization
	private void performKeyStartup()
	{
		// The native name is the text of the enum value as returned by ToString.
		keepAlive = new DsaStructures.KeyReference(MarshalHelpers.ToUnicodeHandle(this.Algorithm.ToString()));
	}

	private IntPtr serializeStructToPtr()
	{
		DsaStructures.NativeSignatureKeyInfo serStruct = struct_func();
		// keepAlive2 holds the native copy of the structure, which points at the string held by
		// keepAlive.
		this.keepAlive2 = new DsaStructures.KeyReference(Marshal.AllocHGlobal(Marshal.SizeOf(serStruct)));
		Marshal.StructureToPtr(serStruct, this.keepAlive2.DangerousGetHandle(), false);
		return this.keepAlive2.DangerousGetHandle();
	}
}
