using System;
using System.Security;
using System.Runtime.InteropServices;
using Rebex.Security.Cryptography;

/// <summary>
/// Encapsulates a hash algorithm and its key for native calls.
/// </summary>
/// <remarks>
/// This class is intended for internal use only.
/// </remarks>
[SecuritySafeCritical]
internal sealed class ManagedHashKey : IDisposable
{
	readonly HashingAlgorithmId hashAlgName;
	readonly byte[] key;
	readonly Func<DsaStructures.NativeHashKeyInfo> struct_func;
	readonly Func<IntPtr> struct_ptr_func;
	bool disposed;
	DsaStructures.KeyReference keepAlive;
	DsaStructures.KeyReference keepAlive2;
	DsaStructures.KeyReference keepAlive3;

	/// <summary>
	/// Initializes a new instance of the <b>ManagedHashKey</b> class with the specified hash algorithm and key.
	/// </summary>
	/// <param name="hashAlgorithm">The hash algorithm to use.</param>
	/// <param name="key">Key to use. Defaults to an empty array of bytes.</param>
	public ManagedHashKey(HashingAlgorithmId hashAlgorithm, byte[] key)
	{
		this.hashAlgName = hashAlgorithm;
		// A null key is treated like an empty key.
		this.key = key ?? new byte[0];
		struct_func = serializeStruct;
		// Memoizing means the name and key buffers are allocated at most once per instance.
		struct_func = DelegateExtensions.MemoizeOnce(struct_func);
		struct_ptr_func = serializeStructToPtr;
		struct_ptr_func = DelegateExtensions.MemoizeOnce(struct_ptr_func);
		this.disposed = false;
	}

	private IntPtr serializeStructToPtr()
	{
		DsaStructures.NativeHashKeyInfo serStruct = struct_func();
		// keepAlive3 holds the native copy of the structure, which points at the memory held by
		// keepAlive and keepAlive2.
		this.keepAlive3 = new DsaStructures.KeyReference(Marshal.AllocHGlobal(Marshal.SizeOf(serStruct)));
		Marshal.StructureToPtr(serStruct, this.keepAlive3.DangerousGetHandle(), false);
		return this.keepAlive3.DangerousGetHandle();
	}

	/// <summary>
	/// Initializes a new instance of the <b>ManagedHashKey</b> class with the specified hash algorithm and an empty key.
	/// </summary>
	/// <param name="hashAlgorithm">The hash algorithm to use.</param>
	public ManagedHashKey(HashingAlgorithmId hashAlgorithm)
		: this(hashAlgorithm, new byte[0])
	{
	}

	/// <summary>
	/// Gets the hash algorithm.
	/// </summary>
	/// <value>A <b>HashingAlgorithmId</b> that represents the hash algorithm.</value>
	public HashingAlgorithmId Algorithm
	{
		get
		{
			ThrowIfDisposed();
			return this.hashAlgName;
		}
	}

	/// <summary>
	/// Gets the byte array containing the key.
	/// </summary>
	/// <value>An array of <b>Bytes</b> representing the key.</value>
	public byte[] Key
	{
		get
		{
			ThrowIfDisposed();
			return this.key;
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
		if(this.keepAlive3 != null)
			this.keepAlive3.Dispose();
		this.disposed = true;
	}

	/// <summary>
	/// Gets the native structure that represents the hash algorithm and key.
	/// </summary>
	public DsaStructures.NativeHashKeyInfo GetInfo()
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
	public static implicit operator DsaStructures.NativeHashKeyInfo(ManagedHashKey managedInfo)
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
	public static implicit operator IntPtr(ManagedHashKey managedInfo)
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
	public static implicit operator DsaStructures.KeyReference(ManagedHashKey managedInfo)
	{
		if(managedInfo == null)
			throw new ArgumentNullException(StringLookup.GetString(75669));

		// Forces allocation so the returned handle is never null; disposing this instance releases
		// that handle too.
		managedInfo.GetInfoPointer();
		return managedInfo.keepAlive3;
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
	private DsaStructures.NativeHashKeyInfo serializeStruct()
	{
		// Both allocations must run before their handles are read below.
		AllocAlgorithmName();
		AllocKey();
		DsaStructures.NativeHashKeyInfo pStruct = new DsaStructures.NativeHashKeyInfo();
		pStruct.Algname = keepAlive.DangerousGetHandle();
		pStruct.Publickey = keepAlive2.DangerousGetHandle();
		pStruct.Publickeycount = this.Key.Length;
		return pStruct;
	}

	private void ThrowIfDisposed()
	{
		if(this.disposed)
			throw new ObjectDisposedException(this.GetType().FullName);
	}

	private void AllocAlgorithmName()
	{
		// The native name is the text of the enum value as returned by ToString.
		keepAlive = new DsaStructures.KeyReference(MarshalHelpers.ToUnicodeHandle(this.Algorithm.ToString()));
	}

	private void AllocKey()
	{
		// an empty array is represented by a null handle
		if(this.Key.Length == 0)
		{
			// An empty key gives a zero pointer with a count of 0.
			keepAlive2 = new DsaStructures.KeyReference(IntPtr.Zero);
			return;
		}

		keepAlive2 = new DsaStructures.KeyReference(Marshal.AllocHGlobal(this.Key.Length));
		Marshal.Copy(this.Key, 0, keepAlive2.DangerousGetHandle(), this.Key.Length);
	}
}
