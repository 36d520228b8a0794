using System;

/// <summary>
/// Behaviour switches of the SSH client session (workarounds and authentication preferences).
/// </summary>
[Flags]
internal enum SshOptions
{
	DisableFlowControl = 1,
	DelayChannelClose = 2,
	WaitForServerIdentification = 4,
	PreferPasswordAuthentication = 8,
	PreferKeyboardInteractive = 16,
	QueryPublicKeyFirst = 32,
	UseSha2RsaSignatures = 64
}
