/// <summary>
/// TLS alert levels as sent on the wire.
/// </summary>
internal enum TlsAlertLevel : byte
{
	Warning = 1,
	Fatal = 2
}
