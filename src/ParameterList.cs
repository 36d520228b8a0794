using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Holds a list of <b>ParameterBuffer</b> instances and marshals them into a native array.
/// </summary>
/// <remarks>
/// It is only intended for internal usage.
/// </remarks>
[SecuritySafeCritical]
internal sealed class ParameterList : IDisposable
{
	/// <summary>
	/// Shared by every empty list; it owns no memory, so returning it never needs freeing.
	/// </summary>
	static DsaStructures.BlobParameters emptyStruct = new DsaStructures.BlobParameters() { Count = 0, Array = IntPtr.Zero };
	bool initialized;
	DsaStructures.BlobParameters proxyStruct;
	readonly List<ParameterBuffer> collection;
	DsaStructures.KeyReference nameList;
	bool disposed;

	/// <summary>
	/// Initializes a new instance of the <b>ParameterList</b> class.
	/// </summary>
	/// <param name="table"><b>ParameterBuffer</b> collection.</param>
	public ParameterList(IEnumerable<ParameterBuffer> table)
	{
		if(table == null)
			throw new ArgumentNullException(StringLookup.GetString(75657));

		// The input is copied once, so later changes to the source sequence do not affect the
		// native array.
		this.collection = new List<ParameterBuffer>(table);
		this.disposed = false;
	}

	/// <summary>
	/// Initializes a new instance of the <b>ParameterList</b> class.
	/// </summary>
	public ParameterList()
		: this(new ParameterBuffer[0])
	{
	}

	/// <summary>
	/// Gets the native structure of an empty list.
	/// </summary>
	public static DsaStructures.BlobParameters EmptyInfo
	{
		get
		{
			return emptyStruct;
		}
	}

	/// <summary>
	/// Builds the native array of all parameters.
	/// </summary>
	/// <returns>The native structure describing the array.</returns>
	public DsaStructures.BlobParameters BuildArray()
	{
		ThrowIfDisposed();
		if(this.initialized)
			return this.proxyStruct;

		this.proxyStruct.Version = 0;
		// An empty list allocates nothing and leaves nameList null.
		if(this.collection.Count == 0)
		{
			this.initialized = true;
			return emptyStruct;
		}
		this.proxyStruct.Count = this.collection.Count;
		int size = Marshal.SizeOf(typeof(DsaStructures.NativeParameter));
		// A single contiguous block holds Count structures back to back; for example, 3 entries of
		// 16 bytes need 48 bytes.
		this.nameList = new DsaStructures.KeyReference(Marshal.AllocHGlobal(size * this.collection.Count));
		IntPtr arrayPtr = this.nameList.DangerousGetHandle();
		this.proxyStruct.Array = arrayPtr;
		foreach(ParameterBuffer info in collection)
		{
			DsaStructures.NativeParameter structured = info.ToNative();
			Marshal.StructureToPtr(structured, arrayPtr, false);
			// ToInt64 keeps the pointer arithmetic correct in both 32-bit and 64-bit processes.
			arrayPtr = new IntPtr(arrayPtr.ToInt64() + size);
		}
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

	/// <summary>
	/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
	/// </summary>
	[SecuritySafeCritical]
	public void Dispose()
	{
		if(this.disposed)
			return;
		// Elements are disposed only if the array was built, so a list that was never built leaves
		// its buffers to their other owners.
		if(this.initialized)
		{
			foreach(ParameterBuffer info in this.collection)
				info.Dispose();
			if(this.nameList != null)
				this.nameList.Dispose();
		}
		disposed = true;
	}
}
