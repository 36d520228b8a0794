using System;
using System.Security;
using System.Runtime.InteropServices;
using Rebex.Security.Certificates;

/// <summary>
/// Encapsulates a signature hash algorithm for native calls.
/// </summary>
/// <remarks>
/// This class is intended for internal use only.
/// </remarks>
[SecuritySafeCritical]
internal class ManagedSignatureHash : IDisposable
{
	readonly SignatureHashAlgorithm hashAlgName;
	readonly Func<DsaStructures.NativeSignatureHashInfo> struct_func;
	readonly Func<IntPtr> struct_ptr_func;
	bool disposed;
	DsaStructures.KeyReference keepAlive;
	DsaStructures.KeyReference keepAlive2;

	/// <summary>
	/// Initializes a new instance of the <b>ManagedSignatureHash</b> class with the specified signature hash algorithm.
	/// </summary>
	/// <param name="hashAlgorithm">The signature hash algorithm to use.</param>
	public ManagedSignatureHash(SignatureHashAlgorithm hashAlgorithm)
	{
		this.hashAlgName = hashAlgorithm;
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
	/// Gets the native structure that represents the signature hash algorithm.
	/// </summary>
	public DsaStructures.NativeSignatureHashInfo GetInfo()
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
	public static implicit operator DsaStructures.NativeSignatureHashInfo(ManagedSignatureHash managedInfo)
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
	public static implicit operator IntPtr(ManagedSignatureHash managedInfo)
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
	public static implicit operator DsaStructures.KeyReference(ManagedSignatureHash managedInfo)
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
	private DsaStructures.NativeSignatureHashInfo serializeStruct()
	{
		// The name must be allocated before its handle is read.
		performKeyStartup();
		DsaStructures.NativeSignatureHashInfo pStruct = new DsaStructures.NativeSignatureHashInfo();
		pStruct.Name = keepAlive.DangerousGetHandle();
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
		DsaStructures.NativeSignatureHashInfo serStruct = struct_func();
		// keepAlive2 holds the native copy of the structure, which points at the string held by
		// keepAlive.
		this.keepAlive2 = new DsaStructures.KeyReference(Marshal.AllocHGlobal(Marshal.SizeOf(serStruct)));
		Marshal.StructureToPtr(serStruct, this.keepAlive2.DangerousGetHandle(), false);
		return this.keepAlive2.DangerousGetHandle();
	}
}
