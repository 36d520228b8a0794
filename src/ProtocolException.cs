/*
 * Attaches an SSH disconnect reason and two flags to an exception. Each constructor ends in the
 * four-argument one. IsRetryable stays false unless the retryable overload or the copy constructor
 * sets it.
 */
using System;

internal class ProtocolException : Exception
{
	private readonly bool isTransient;

	private readonly bool isRetryable;

	private readonly SshDisconnectReason errorKind;

	public bool IsTransient => isTransient;

	public bool IsRetryable => isRetryable;

	public SshDisconnectReason ErrorKind => errorKind;

	/// <summary>
	/// The copied exception becomes the inner exception, so its stack trace is kept while kind,
	/// message and both flags are duplicated.
	/// </summary>
	public ProtocolException(ProtocolException other)
		: this(other.isTransient, other.errorKind, other.Message, other)
	{
		isRetryable = other.IsRetryable;
	}

	public ProtocolException(bool isProtocolError, SshDisconnectReason kind, string message)
		: this(isProtocolError, kind, message, (Exception)null)
	{
	}

	public ProtocolException(bool isProtocolError, bool retryable, SshDisconnectReason kind, string message)
		: this(isProtocolError, kind, message, (Exception)null)
	{
		isRetryable = retryable;
	}

	public ProtocolException(bool isProtocolError, SshDisconnectReason kind, string message, Exception innerException)
		: base(message, innerException)
	{
		isTransient = isProtocolError;
		errorKind = kind;
	}
}
