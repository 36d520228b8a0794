using System.ComponentModel;

namespace Rebex.Net
{
	/// <summary>
	/// TLS debug event types. The upper 16 bits hold the TlsDebugEventGroup (see
	/// TlsDebugEventArgs.EventGroup); handshake message types keep their TLS handshake numbers in
	/// the lower bits.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	internal enum TlsDebugEventType
	{
		ResumingCachedSession = 0x00000008,
		UnknownMessageType = 0x00000010,

		HelloRequest = 0x00010000,
		ClientHello = 0x00010001,
		ServerHello = 0x00010002,
		Certificate = 0x0001000B,
		ServerKeyExchange = 0x0001000C,
		CertificateRequest = 0x0001000D,
		ServerHelloDone = 0x0001000E,
		CertificateVerify = 0x0001000F,
		ClientKeyExchange = 0x00010010,
		Finished = 0x00010014,
		UnknownHandshakeMessage = 0x000100FF,

		Alert = 0x00020000,

		Negotiating = 0x00030000,
		Secured = 0x00030001,
		Closed = 0x00030002,

		ChangeCipherSpec = 0x00040000,
	}
}
