/*
 * Reports a failed native call as an ExternalException that carries the message and the numeric
 * error code.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class NativeErrorException : ExternalException
{
    internal NativeErrorException(string message, int errorCode)
        : base(message, errorCode)
    {
    }
}
