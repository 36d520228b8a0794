/*
 * Carries an error kind and an integer sub code alongside the usual message and inner exception.
 * The three shorter constructors chain to the four-argument one with sub code 0. When no message
 * is passed, the message comes from FileSystemBase.GetErrorMessage for the given kind.
 */
using System;

/// <summary>
/// Represents an error identified by an error kind and a sub code.
/// </summary>
internal class ErrorCodeException : Exception
{
    public ErrorKind ErrorCode { get; private set; }

    public int SubCode { get; private set; }

    public ErrorCodeException(ErrorKind errorCode)
        : this(errorCode, 0, FileSystemBase.GetErrorMessage(errorCode), null)
    {
    }

    public ErrorCodeException(ErrorKind errorCode, Exception innerException)
        : this(errorCode, 0, FileSystemBase.GetErrorMessage(errorCode), innerException)
    {
    }

    public ErrorCodeException(ErrorKind errorCode, string message)
        : this(errorCode, 0, message, null)
    {
    }

    /// <summary>
    /// This is the only constructor that sets a non-zero SubCode, and every other overload passes
    /// through it.
    /// </summary>
    public ErrorCodeException(ErrorKind errorCode, int subCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        SubCode = subCode;
    }
}
