using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Helpers for platform certificate objects.
/// </summary>
internal static class CertificateUtils
{
	/// <summary>
	/// SHA-1 hash of the certificate's DER bytes, the same value as <c>Certificate.GetHash</c>.
	/// </summary>
	internal static byte[] ComputeHash(X509Certificate2 certificate)
	{
		return certificate.GetCertHash();
	}
}
