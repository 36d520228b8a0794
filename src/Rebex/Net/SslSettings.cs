using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// TLS settings of a session that decide how the server certificate is checked.
	/// </summary>
	internal class SslSettings
	{
		/// <summary>
		/// Gets or sets a value indicating whether every server certificate is accepted without a check.
		/// </summary>
		public bool SslAcceptAllCertificates { get; set; }

		/// <summary>
		/// Gets or sets the options used to validate the server certificate.
		/// </summary>
		public ValidationOptions SslServerCertificateValidationOptions { get; set; }

		/// <summary>
		/// Gets or sets the verifier of the server certificate, used when no other one is given.
		/// </summary>
		public ICertificateVerifier SslServerCertificateVerifier { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the standard check applies the strict key usage policy.
		/// </summary>
		public bool SslStrictKeyUsageValidation { get; set; }
	}
}
