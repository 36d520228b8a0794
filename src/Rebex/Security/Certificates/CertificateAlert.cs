namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Verdict of a certificate verifier. Positive values are the TLS alert numbers to send; the
	/// negative values are verdicts without an alert of their own.
	/// </summary>
	public enum CertificateAlert
	{
		Accept = 0,
		Ok = 0,
		BadCertificate = 42,
		UnsupportedCertificate = 43,
		CertificateRevoked = 44,
		CertificateExpired = 45,
		CertificateUnknown = 46,
		UnknownCa = 48,
		HostnameMismatch = -1,
		CommonNameMismatch = -1,
		InvalidChain = -2,
		UnsupportedSignatureAlgorithm = -3,
		InvalidSignature = -4,
		RevocationUnknown = -5,
		WrongUsage = -6,
	}
}
