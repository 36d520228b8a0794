using System;
using System.Security;
using System.Runtime.InteropServices;

/// <summary>
/// Holds the nonce, tag, additional data and MAC context of an authenticated cipher operation
/// and marshals them into a native parameter structure.
/// </summary>
/// <remarks>
/// It is only intended for internal usage.
/// </remarks>
[SecuritySafeCritical]
internal sealed class CipherContext : IDisposable
{
	/// <summary>
	/// Every handle below is created lazily by the memoized serializers and released only in
	/// Dispose, so the native structure stays valid until then.
	/// </summary>
	DsaStructures.KeyReference nonceHandle;
	DsaStructures.KeyReference additionalDataHandle;
	DsaStructures.KeyReference macContextHandle;
	DsaStructures.KeyReference tagHandle;
	DsaStructures.KeyReference structHandle;

	bool disposed;
	readonly Func<DsaStructures.NativeCipherParams> struct_func;
	readonly Func<IntPtr> struct_ptr_func;
	readonly byte[] tag;
	readonly byte[] additionalData;
	readonly byte[] nonce;
	bool finished;
	int macContextLength;

	/// <summary>
	/// Initializes a new instance of the <b>CipherContext</b> class with a zeroed nonce.
	/// </summary>
	public CipherContext()
		: this(null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <b>CipherContext</b> class with the specified nonce and a zeroed 16-byte tag.
	/// </summary>
	/// <param name="nonce"><b>Byte</b> array with the nonce. 12 bytes in length. If null, a nonce with all bytes set to zero is used.</param>
	public CipherContext(byte[] nonce)
		: this(nonce, new byte[16], 0)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <b>CipherContext</b> class using the specified nonce, tag and MAC context length.
	/// </summary>
	/// <param name="nonce"><b>Byte</b> array with the nonce. 12 bytes in length. If null, a nonce with all bytes set to zero is used.</param>
	/// <param name="tag"><b>Byte</b> array with the tag.</param>
	/// <param name="macContextLength">Length of the MAC context.</param>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="macContextLength"/> is less than 0.</exception>
	/// <exception cref="System.ArgumentNullException"><paramref name="tag"/> is <b>null</b>.</exception>
	/// <exception cref="System.ArgumentException">The length of <paramref name="tag"/> is 0</exception>
	public CipherContext(byte[] nonce, byte[] tag, int macContextLength)
		: this(nonce, tag, macContextLength, null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <b>CipherContext</b> class using the specified nonce, tag, MAC context length and additional data.
	/// </summary>
	/// <param name="nonce"><b>Byte</b> array with the nonce. 12 bytes in length. If null, a nonce with all bytes set to zero is used.</param>
	/// <param name="tag"><b>Byte</b> array with the tag.</param>
	/// <param name="macContextLength">Length of the MAC context.</param>
	/// <param name="additionalData">Additional data. If null, an empty array is used.</param>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="macContextLength"/> is less than 0.</exception>
	/// <exception cref="System.ArgumentNullException"><paramref name="tag"/> is <b>null</b>.</exception>
	/// <exception cref="System.ArgumentException">The length of <paramref name="tag"/> is 0</exception>
	public CipherContext(byte[] nonce, byte[] tag, int macContextLength, byte[] additionalData)
	{
		// A null nonce is allowed and replaced by 12 zero bytes; any other array must be exactly
		// 12 bytes long.
		if(nonce != null && nonce.Length != 12)
			throw new ArgumentException(StringLookup.GetString(75563));
		if(macContextLength < 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(75756));
		if(tag == null)
			throw new ArgumentNullException(StringLookup.GetString(75677));
		if(tag.Length == 0)
			throw new ArgumentException(StringLookup.GetString(75677));
	
		this.nonce = nonce ?? new byte[12];
		this.tag = tag;
		this.additionalData = additionalData ?? new byte[0];

		// Memoizing means the buffers and the native structure are allocated at most once per
		// instance, so repeated calls return the same pointers instead of leaking new allocations.
		struct_func = serializeStruct;
		struct_func = DelegateExtensions.MemoizeOnce(struct_func);
		struct_ptr_func = serializeStructToPtr;
		struct_ptr_func = DelegateExtensions.MemoizeOnce(struct_ptr_func);

		disposed = false;
		// MacContextLength must be set before any serialization, because UsesMacContext reads it when
		// deciding whether to allocate the MAC context.
		this.MacContextLength = macContextLength;
		finished = false;
	}

	/// <summary>
	/// Gets the length of the MAC context.
	/// </summary>
	public int MacContextLength
	{
		get
		{
			return macContextLength;
		}
		private set	
		{
			macContextLength = value;
		}
	}

	/// <summary>
	/// Gets the byte array containing the tag.
	/// </summary>
	public byte[] Tag
	{
		get
		{
			ThrowIfDisposed();
			return this.tag;
		}
	}

	/// <summary>
	/// Gets the byte array containing the additional data.
	/// </summary>
	public byte[] AdditionalData
	{
		get
		{
			ThrowIfDisposed();
			return this.additionalData;
		}
	}

	/// <summary>
	/// Gets the byte array containing the nonce.
	/// </summary>
	public byte[] Nonce
	{
		get
		{
			ThrowIfDisposed();
			return this.nonce;
		}
	}

	/// <summary>
	/// Reads back the tag buffer from the native structure.
	/// </summary>
	/// <returns>The content of the tag buffer, or an empty array when no native structure was created.</returns>
	public byte[] ReadTag()
	{
		ThrowIfDisposed();

		// Without a prior GetContextHandle there is no native memory to read, so an empty array is
		// returned instead.
		if(!HasStructure())
			return new byte[0];

		DsaStructures.NativeCipherParams native = ReadStructure();
		return CopyTag(native);
	}

	/// <summary>
	/// Marks the operation as finished and clears the chaining flag of the native structure.
	/// </summary>
	public void Finish()
	{
		if(finished)
			return;

		// Setting finished first makes UsesMacContext return false, so a structure first built
		// after this call gets flags 0 and no MAC context.
		finished = true;
		// This call may serialize the structure for the first time, which allocates the managed
		// buffers but not the native structure itself.
		DsaStructures.NativeCipherParams current = CreateStructure();
		// If no native structure exists yet and the chaining flag is already clear, there is
		// nothing to update.
		if(!HasStructure() && (current.Flags & 1) == 0)
			return;

		// When only CreateStructure ran, no native block exists yet, so ReadStructure and the
		// rewrite below need structHandle to be set.
		if(!HasStructure())
			struct_ptr_func();
		DsaStructures.NativeCipherParams native = ReadStructure();
		native.Flags = native.Flags & ~1;
		// The overload that takes a structure rewrites the existing native block in place instead
		// of allocating a new one.
		serializeStructToPtr(native);
	}

	private byte[] CopyTag(DsaStructures.NativeCipherParams native)
	{
		byte[] output = new byte[native.TagLength];
		Marshal.Copy(native.Tag, output, 0, native.TagLength);
		return output;
	}

	private bool HasStructure()
	{
		// A handle built over IntPtr.Zero counts as invalid, so it is treated as no structure.
		return structHandle != null && !structHandle.IsInvalid;
	}

	/// <summary>
	/// Gets a pointer to the native structure.
	/// </summary>
	public IntPtr GetContextHandle()
	{
		ThrowIfDisposed();
		return struct_ptr_func();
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
		if(this.nonceHandle != null)
			this.nonceHandle.Dispose();
		if(this.additionalDataHandle != null)
			this.additionalDataHandle.Dispose();
		if(this.tagHandle != null)
			this.tagHandle.Dispose();
		if(this.macContextHandle != null)
			this.macContextHandle.Dispose();
		if(this.structHandle != null)
			this.structHandle.Dispose();

		disposed = true;
	}

	/// <summary>
	/// Converts the context to a pointer to its native structure.
	/// </summary>
	/// <param name="managedInfo">The context to convert.</param>
	/// <returns>Returns an <b>IntPtr</b> pointing to the native structure.</returns>
	/// <exception cref="System.ArgumentNullException"><paramref name="managedInfo"/> is <b>null</b> (<b>Nothing</b> in Visual Basic).</exception>
	public static implicit operator IntPtr(CipherContext managedInfo)
	{
		if(managedInfo == null)
			throw new ArgumentNullException(StringLookup.GetString(75669));

		return managedInfo.GetContextHandle();
	}

	/// <summary>
	/// Converts the context to the handle that owns its native structure.
	/// </summary>
	/// <param name="managedInfo">The context to convert.</param>
	/// <returns>Returns the handle of the native structure.</returns>
	/// <exception cref="System.ArgumentNullException"><paramref name="managedInfo"/> is <b>null</b> (<b>Nothing</b> in Visual Basic).</exception>
	public static implicit operator DsaStructures.KeyReference(CipherContext managedInfo)
	{
		if(managedInfo == null)
			throw new ArgumentNullException(StringLookup.GetString(75669));

		// Forces allocation of the native structure so the returned handle is never null; the
		// caller shares the handle with this context, and disposing either releases it.
		managedInfo.GetContextHandle();
		return managedInfo.structHandle;
	}

	private void ThrowIfDisposed()
	{
		if(disposed)
			throw new ObjectDisposedException(this.GetType().FullName);
	}

	private IntPtr serializeStructToPtr()
	{
		DsaStructures.NativeCipherParams serStruct = struct_func();
		// The size comes from the marshaled layout of the structure, which can differ from its
		// managed size.
		structHandle = new DsaStructures.KeyReference(Marshal.AllocHGlobal(Marshal.SizeOf(serStruct)));
		return serializeStructToPtr(serStruct);
	}

	private IntPtr serializeStructToPtr(DsaStructures.NativeCipherParams serStruct)
	{
		// The last argument is false because the block is either freshly allocated or holds a
		// structure whose pointers are still owned by this context's handles.
		Marshal.StructureToPtr(serStruct, structHandle.DangerousGetHandle(), false);
		return structHandle.DangerousGetHandle();
	}

	/// <summary>
	/// Gets the native structure that represents the context.
	/// </summary>
	/// <returns>Native structure for the context.</returns>
	public DsaStructures.NativeCipherParams CreateStructure()
	{
		ThrowIfDisposed();
		return struct_func();
	}

	// serializes the whole structure
	private DsaStructures.NativeCipherParams serializeStruct()
	{
		// The buffers must be allocated before their handles are read below; the Nonce, Tag and
		// AdditionalData getters also throw once the context is disposed.
		AllocateNonce();
		AllocateTag();
		AllocateAdditionalData();
		AllocateMacContext();
		DsaStructures.NativeCipherParams pStruct = new DsaStructures.NativeCipherParams();
		pStruct.Size = Marshal.SizeOf(typeof(DsaStructures.NativeCipherParams));
		pStruct.Version = 1;
		pStruct.Nonce = nonceHandle.DangerousGetHandle();
		pStruct.NonceLength = this.Nonce.Length;
		pStruct.AdditionalData = additionalDataHandle.DangerousGetHandle();
		pStruct.AdditionalDataLength = this.AdditionalData.Length;
		pStruct.Tag = tagHandle.DangerousGetHandle();
		pStruct.TagLength = this.Tag.Length;
		pStruct.MacContext = GetMacContextPointer();
		pStruct.MacContextLength = GetMacContextLength();
		// Running totals start at zero for a new operation.
		pStruct.TotalAdditionalDataLength = 0;
		pStruct.TotalDataLength = 0L;
		pStruct.Flags = GetFlags();
		return pStruct;
	}

	private int GetMacContextLength()
	{
		if(macContextHandle != null)
			return this.MacContextLength;

		return 0;
	}

	private IntPtr GetMacContextPointer()
	{
		if(macContextHandle != null)
			return macContextHandle.DangerousGetHandle();

		return IntPtr.Zero;
	}

	private int GetFlags()
	{
		if(UsesMacContext())
			return 1;
		return 0;
	}

	private DsaStructures.NativeCipherParams ReadStructure()
	{
		return (DsaStructures.NativeCipherParams)Marshal.PtrToStructure(structHandle.DangerousGetHandle(), typeof(DsaStructures.NativeCipherParams));
	}

	private void AllocateMacContext()
	{
		if(UsesMacContext())
		{
			byte[] tmpByteArray = new byte[this.MacContextLength];
			// The MAC context starts as MacContextLength zero bytes for the native code to fill.
			SmartAllocByteArray(tmpByteArray, out this.macContextHandle);
		}
		else
			this.macContextHandle = null;
	}

	// is a MAC context needed?
	private bool UsesMacContext()
	{
		// A MAC context is used only while the operation is not finished and a positive length
		// was given.
		return !finished && this.MacContextLength > 0;
	}

	private void AllocateAdditionalData()
	{
		SmartAllocByteArray(this.AdditionalData, out this.additionalDataHandle);
	}

	private void AllocateTag()
	{
		SmartAllocByteArray(this.Tag, out this.tagHandle);
	}

	private void AllocateNonce()
	{
		SmartAllocByteArray(this.Nonce, out this.nonceHandle);
	}

	// an empty array is represented by a null handle
	private void SmartAllocByteArray(byte[] ar, out DsaStructures.KeyReference bo)
	{
		// Only the additional data can be empty here, because the constructor rejects an empty tag
		// and the nonce always has 12 bytes.
		if(ar.Length == 0)
		{
			bo = new DsaStructures.KeyReference(IntPtr.Zero);
			return;
		}

		bo = new DsaStructures.KeyReference(Marshal.AllocHGlobal(ar.Length));
		Marshal.Copy(ar, 0, bo.DangerousGetHandle(), ar.Length);
	}
}
