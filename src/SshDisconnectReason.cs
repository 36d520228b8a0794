/// <summary>
/// SSH disconnect reason codes (RFC 4253, section 11.1). Codes outside 1 to 15 read as Unknown;
/// None means no reason was given.
/// </summary>
internal enum SshDisconnectReason
{
	Unknown = -1,
	None = 0,
	ProtocolError = 2,
	KeyExchangeFailed = 3,
	MacError = 5,
	CompressionError = 6,
	ServiceNotAvailable = 7,
	ProtocolVersionNotSupported = 8,
	ConnectionLost = 10,
	ByApplication = 11,
	AuthCancelledByUser = 13
}
