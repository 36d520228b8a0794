using System;

/// <summary>
/// Options that switch off or relax parts of the TLS 1.0-1.2 protocol (TlsSettings.ConfigHandler).
/// </summary>
[Flags]
internal enum ConfigHandler
{
	DisableEmptyRecords = 1,
	DisableRenegotiationInfo = 2,
	DisableServerNameIndication = 4,
	DisableSessionCache = 8,
	StrictPreMasterVersion = 16,
	AllowUnexpectedClose = 32,
	SkipCloseNotifyOnShutdown = 64,
	SkipCloseNotifyOnAbort = 128
}
