/*
 * Proxy socket failure kinds, numbered implicitly from 0, so ConnectFailure is 0 and Timeout is
 * 12.
 */
namespace Rebex.Net
{
	internal enum ProxySocketExceptionStatus
	{
		ConnectFailure,
		ConnectionClosed,
		SocketError,
		NameResolutionFailure,
		ProtocolError,
		ProxyNameResolutionFailure,
		ReceiveFailure,
		UnclassifiableError,
		ServerProtocolViolation,
		AsyncError,
		NotConnected,
		SendRetryTimeout,
		Timeout,
	}
}
