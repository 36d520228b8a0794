/// <summary>
/// Whether a TLS server asks the client for a certificate (TlsSettings.CertificateSelector).
/// With Require, a client that sends none fails the handshake.
/// </summary>
internal enum CertificateSelector
{
	None,
	Require
}
