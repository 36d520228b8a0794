/*
 * Acquires a credentials handle once, in the constructor, and keeps it in `credentials` for the
 * object's lifetime. `GetNextToken` is then called once per round trip, each time with the peer's
 * last token. The first successful call creates the context in `context`; later calls continue it.
 * `SignMessage` is only meaningful after `completed` has come back true. `Dispose` releases the
 * context and then the credentials.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

/// <summary>
/// A Windows SSPI security context (secur32.dll): credentials for one package, tokens exchanged
/// with the peer until the context is complete, then message signatures. Windows only; the
/// native calls fail elsewhere.
/// </summary>
internal class SspiContext : IDisposable
{
	private const int SEC_E_OK = 0;
	/// <summary>
	/// These positive status codes mean the output token must go through `CompleteAuthToken` before
	/// it is sent. The second one also means more round trips follow.
	/// </summary>
	private const int SEC_I_COMPLETE_NEEDED = 0x90313;
	private const int SEC_I_COMPLETE_AND_CONTINUE = 0x90314;
	private const int SECBUFFER_VERSION = 0;
	private const int SECBUFFER_DATA = 1;
	private const int SECBUFFER_TOKEN = 2;
	private const int SECPKG_ATTR_SIZES = 0;
	private const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;
	private const int SECPKG_CRED_INBOUND = 1;
	private const int SECPKG_CRED_OUTBOUND = 2;
	// ISC_REQ_ALLOCATE_MEMORY and ASC_REQ_ALLOCATE_MEMORY share this value.
	private const int REQ_ALLOCATE_MEMORY = 0x100;

	/// <summary>
	/// The field order must match the native structure, because `Marshal.StructureToPtr` and
	/// `PtrToStructure` copy it field by field in sequence.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct SecBuffer
	{
		public int cbBuffer;
		public int BufferType;
		public IntPtr pvBuffer;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct SecBufferDesc
	{
		public int ulVersion;
		public int cBuffers;
		public IntPtr pBuffers;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct SecPkgContext_Sizes
	{
		public int cbMaxToken;
		public int cbMaxSignature;
		public int cbBlockSize;
		public int cbSecurityTrailer;
	}

	/// <summary>
	/// Unicode marshalling sends the strings as UTF-16. This matches the
	/// `SEC_WINNT_AUTH_IDENTITY_UNICODE` flag set in the constructor, and each length field counts
	/// characters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct SEC_WINNT_AUTH_IDENTITY
	{
		public string User;
		public int UserLength;
		public string Domain;
		public int DomainLength;
		public string Password;
		public int PasswordLength;
		public int Flags;
	}

	[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
	private static extern int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonId, ref SEC_WINNT_AUTH_IDENTITY pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, out long ptsExpiry);

	/// <summary>
	/// This overload takes a raw pointer, so `IntPtr.Zero` can be passed as the auth data to select
	/// the current logon.
	/// </summary>
	[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
	private static extern int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonId, IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, out long ptsExpiry);

	[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
	private static extern int InitializeSecurityContext(IntPtr phCredential, IntPtr phContext, string pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, IntPtr phNewContext, ref SecBufferDesc pOutput, out int pfContextAttr, out long ptsExpiry);

	[DllImport("secur32.dll")]
	private static extern int AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, int fContextReq, int TargetDataRep, IntPtr phNewContext, ref SecBufferDesc pOutput, out int pfContextAttr, out long ptsExpiry);

	[DllImport("secur32.dll")]
	private static extern int CompleteAuthToken(IntPtr phContext, ref SecBufferDesc pToken);

	[DllImport("secur32.dll")]
	private static extern int QueryContextAttributes(IntPtr phContext, int ulAttribute, out SecPkgContext_Sizes pBuffer);

	[DllImport("secur32.dll")]
	private static extern int MakeSignature(IntPtr phContext, int fQOP, ref SecBufferDesc pMessage, int MessageSeqNo);

	[DllImport("secur32.dll")]
	private static extern int FreeContextBuffer(IntPtr pvContextBuffer);

	[DllImport("secur32.dll", EntryPoint = "FreeCredentialsHandle")]
	private static extern int FreeCredentialsHandleNative(IntPtr phCredential);

	[DllImport("secur32.dll", EntryPoint = "DeleteSecurityContext")]
	private static extern int DeleteSecurityContextNative(IntPtr phContext);

	/// <summary>
	/// Releases the credentials handle stored at the given address.
	/// </summary>
	[SecuritySafeCritical]
	internal static int FreeCredentialsHandle(IntPtr credentials)
	{
		return FreeCredentialsHandleNative(credentials);
	}

	/// <summary>
	/// Deletes the security context whose handle is stored at the given address.
	/// </summary>
	[SecuritySafeCritical]
	internal static int DeleteSecurityContext(IntPtr context)
	{
		return DeleteSecurityContextNative(context);
	}

	private readonly FreeingPointerBuffer credentials = new FreeingPointerBuffer();

	private readonly AlternateFreeingPointerBuffer context = new AlternateFreeingPointerBuffer();

	private readonly bool inbound;

	private readonly string target;

	private readonly int requirements;

	private readonly int dataRepresentation;

	/// <summary>
	/// This stays false until the first native call succeeds. It decides whether `GetNextToken`
	/// passes the existing context or `IntPtr.Zero` to start a new one.
	/// </summary>
	private bool hasContext;

	/// <summary>
	/// A client (outbound) context.
	/// </summary>
	public SspiContext(string package, Trace2 dataRepresentation, string target, TraceFlags requirements, string userName, string password, string domain)
		: this(package, (TraceOption)SECPKG_CRED_OUTBOUND, dataRepresentation, target, requirements, userName, password, domain)
	{
	}

	/// <summary>
	/// Acquires credentials for the package: the given user, or the current logon when the user
	/// name is null.
	/// </summary>
	[SecuritySafeCritical]
	public SspiContext(string package, TraceOption credentialUse, Trace2 dataRepresentation, string target, TraceFlags requirements, string userName, string password, string domain)
	{
		// Inbound credentials make `GetNextToken` call `AcceptSecurityContext` (server side)
		// instead of `InitializeSecurityContext`.
		this.inbound = (int)credentialUse == SECPKG_CRED_INBOUND;
		this.target = target;
		// The allocate-memory flag is always added, so the package allocates each output token
		// itself. `GetNextToken` relies on this: it copies the token out and frees it with
		// `FreeContextBuffer`.
		this.requirements = (int)requirements | REQ_ALLOCATE_MEMORY;
		this.dataRepresentation = (int)dataRepresentation;
		int status;
		long expiry;
		if (userName == null)
		{
			status = AcquireCredentialsHandle(null, package, (int)credentialUse, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, this.credentials.GetPointer(), out expiry);
		}
		else
		{
			SEC_WINNT_AUTH_IDENTITY identity = new SEC_WINNT_AUTH_IDENTITY();
			identity.User = userName;
			// A null domain or password is given a length of zero. The user name cannot be null
			// here, because the null case took the other branch.
			identity.UserLength = userName.Length;
			identity.Domain = domain;
			identity.DomainLength = domain == null ? 0 : domain.Length;
			identity.Password = password;
			identity.PasswordLength = password == null ? 0 : password.Length;
			identity.Flags = SEC_WINNT_AUTH_IDENTITY_UNICODE;
			status = AcquireCredentialsHandle(null, package, (int)credentialUse, IntPtr.Zero, ref identity, IntPtr.Zero, IntPtr.Zero, this.credentials.GetPointer(), out expiry);
		}
		// If the constructor throws, the caller never gets a reference to call `Dispose` on. So
		// the credentials buffer is reset here, before throwing.
		if (status != SEC_E_OK)
		{
			this.credentials.Reset();
			throw CreateError(status);
		}
	}

	private static NativeErrorException CreateError(int status)
	{
		// The message is the system text for the status code, and the raw status is kept alongside
		// it.
		return new NativeErrorException(new Win32Exception(status).Message, status);
	}

	/// <summary>
	/// Passes the peer's token (null at the start) to the context and returns the token to send
	/// back, which may be empty. Completed is set once the context is established.
	/// </summary>
	[SecuritySafeCritical]
	public byte[] GetNextToken(byte[] input, out bool completed)
	{
		IntPtr inputBuffer = IntPtr.Zero;
		IntPtr inputDesc = IntPtr.Zero;
		IntPtr outputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)));
		try
		{
			if (input != null)
			{
				// The `SecBuffer` header and the token bytes share one allocation, with the data
				// starting right after the header. For example, with a 16-byte header on 64-bit, a
				// 100-byte token needs a 116-byte block and its data starts at offset 16.
				inputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)) + input.Length);
				IntPtr inputData = new IntPtr(inputBuffer.ToInt64() + Marshal.SizeOf(typeof(SecBuffer)));
				Marshal.Copy(input, 0, inputData, input.Length);
				SecBuffer token = new SecBuffer();
				token.cbBuffer = input.Length;
				token.BufferType = SECBUFFER_TOKEN;
				token.pvBuffer = inputData;
				Marshal.StructureToPtr(token, inputBuffer, false);
				SecBufferDesc desc = new SecBufferDesc();
				desc.ulVersion = SECBUFFER_VERSION;
				desc.cBuffers = 1;
				desc.pBuffers = inputBuffer;
				inputDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBufferDesc)));
				Marshal.StructureToPtr(desc, inputDesc, false);
			}

			// The output buffer starts with a zero length and a null pointer; the package fills
			// both in because allocate-memory was requested.
			SecBuffer output = new SecBuffer();
			output.BufferType = SECBUFFER_TOKEN;
			Marshal.StructureToPtr(output, outputBuffer, false);
			SecBufferDesc outputDesc = new SecBufferDesc();
			outputDesc.ulVersion = SECBUFFER_VERSION;
			outputDesc.cBuffers = 1;
			outputDesc.pBuffers = outputBuffer;

			// The same context storage is passed as both the existing and the new context handle
			// once a context exists. On the first call only the new-handle side is used.
			IntPtr current = this.hasContext ? this.context.GetPointer() : IntPtr.Zero;
			int attributes;
			long expiry;
			int status;
			if (this.inbound)
			{
				status = AcceptSecurityContext(this.credentials.GetPointer(), current, inputDesc, this.requirements, this.dataRepresentation, this.context.GetPointer(), ref outputDesc, out attributes, out expiry);
			}
			else
			{
				status = InitializeSecurityContext(this.credentials.GetPointer(), current, this.target, this.requirements, 0, this.dataRepresentation, inputDesc, 0, this.context.GetPointer(), ref outputDesc, out attributes, out expiry);
			}
			// Negative values are errors. Positive informational codes, such as continue-needed,
			// carry on normally. `hasContext` is set only after a success, so a failed first call
			// leaves the next call starting from scratch.
			if (status < 0)
			{
				throw CreateError(status);
			}
			this.hasContext = true;

			if (status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
			{
				int completeStatus = CompleteAuthToken(this.context.GetPointer(), ref outputDesc);
				if (completeStatus < 0)
				{
					throw CreateError(completeStatus);
				}
			}
			// Only `SEC_E_OK` and complete-needed count as finished. For example, if
			// `InitializeSecurityContext` returns `SEC_I_COMPLETE_AND_CONTINUE`, the token is
			// completed but `completed` is false, so the caller must send it and call again with
			// the reply.
			completed = status == SEC_E_OK || status == SEC_I_COMPLETE_NEEDED;

			// The output `SecBuffer` is read back after the call, because the package wrote the
			// token's length and address into it.
			output = (SecBuffer)Marshal.PtrToStructure(outputBuffer, typeof(SecBuffer));
			// A zero-length token yields an empty array, not null, so callers can always check the
			// array's length.
			byte[] result = new byte[output.cbBuffer];
			if (output.pvBuffer != IntPtr.Zero)
			{
				Marshal.Copy(output.pvBuffer, result, 0, output.cbBuffer);
				FreeContextBuffer(output.pvBuffer);
			}
			return result;
		}
		finally
		{
			// The `finally` block frees every global block this method allocated, even when a
			// native call threw. Input blocks exist only when an input token was given.
			Marshal.FreeHGlobal(outputBuffer);
			if (inputDesc != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputDesc);
			}
			if (inputBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputBuffer);
			}
		}
	}

	/// <summary>
	/// Signs the message with the established context and returns the signature token.
	/// </summary>
	[SecuritySafeCritical]
	public byte[] SignMessage(byte[] message)
	{
		SecPkgContext_Sizes sizes;
		// The maximum signature size comes from the established context and sizes the token
		// buffer. Calling this before the handshake completes fails here.
		int status = QueryContextAttributes(this.context.GetPointer(), SECPKG_ATTR_SIZES, out sizes);
		if (status != SEC_E_OK)
		{
			throw CreateError(status);
		}
		int bufferSize = Marshal.SizeOf(typeof(SecBuffer));
		// Two `SecBuffer` headers are laid out back to back: the data buffer first, then the
		// signature token at offset `bufferSize`.
		IntPtr buffers = Marshal.AllocHGlobal(bufferSize * 2);
		// `Math.Max` keeps each block at least one byte when the message or the maximum signature
		// size is zero.
		IntPtr data = Marshal.AllocHGlobal(Math.Max(1, message.Length));
		IntPtr signature = Marshal.AllocHGlobal(Math.Max(1, sizes.cbMaxSignature));
		try
		{
			Marshal.Copy(message, 0, data, message.Length);
			SecBuffer dataBuffer = new SecBuffer();
			dataBuffer.cbBuffer = message.Length;
			dataBuffer.BufferType = SECBUFFER_DATA;
			dataBuffer.pvBuffer = data;
			Marshal.StructureToPtr(dataBuffer, buffers, false);
			SecBuffer tokenBuffer = new SecBuffer();
			tokenBuffer.cbBuffer = sizes.cbMaxSignature;
			tokenBuffer.BufferType = SECBUFFER_TOKEN;
			tokenBuffer.pvBuffer = signature;
			IntPtr tokenAddress = new IntPtr(buffers.ToInt64() + bufferSize);
			Marshal.StructureToPtr(tokenBuffer, tokenAddress, false);
			SecBufferDesc desc = new SecBufferDesc();
			desc.ulVersion = SECBUFFER_VERSION;
			desc.cBuffers = 2;
			desc.pBuffers = buffers;
			// A quality-of-protection of 0 and a sequence number of 0 are passed for every
			// signature.
			status = MakeSignature(this.context.GetPointer(), 0, ref desc, 0);
			if (status != SEC_E_OK)
			{
				throw CreateError(status);
			}
			// The token header is read back because the package may lower `cbBuffer` to the actual
			// signature length, which can be less than `cbMaxSignature`. The result is sized from
			// that value.
			tokenBuffer = (SecBuffer)Marshal.PtrToStructure(tokenAddress, typeof(SecBuffer));
			byte[] result = new byte[tokenBuffer.cbBuffer];
			Marshal.Copy(signature, result, 0, tokenBuffer.cbBuffer);
			return result;
		}
		finally
		{
			Marshal.FreeHGlobal(signature);
			Marshal.FreeHGlobal(data);
			Marshal.FreeHGlobal(buffers);
		}
	}

	public void Dispose()
	{
		// The context is released before the credentials it was created from.
		this.context.Dispose();
		this.credentials.Dispose();
	}
}
