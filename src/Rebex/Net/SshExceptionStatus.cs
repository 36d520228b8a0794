/*
 * SSH failure kinds; UnclassifiableError is 0, which is the default value.
 */
namespace Rebex.Net
{
	internal enum SshExceptionStatus
	{
		UnclassifiableError = 0,
		ConnectFailure,
		ConnectionClosed,
		ProtocolError,
		UnexpectedMessage,
		Timeout,
		OperationFailure,
		PasswordChangeRequired,
		SocketError,
	}
}
