/*
 * HTTP failure kinds with fixed numbers; the jumps leave 5, 12 and 13 unused, so UnknownError is
 * 16.
 */
namespace Rebex.Net
{
	internal enum HttpExceptionStatus
	{
		NameResolutionFailure = 1,
		ConnectFailure,
		ReceiveFailure,
		SendFailure,
		RequestCanceled = 6,    //skipping intentionally
		ProtocolError,
		ConnectionClosed,
		TrustFailure,
		SecureChannelFailure,
		ServerProtocolViolation,
		Timeout = 14,           //skipping intentionally
		ProxyNameResolutionFailure,
		UnknownError,
	}
}
