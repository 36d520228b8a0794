using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Which certificates of a chain are sent in a TLS 1.3 Certificate message.
	/// </summary>
	public enum ChainRequestMode
	{
		/// <summary>The chain without its root; at least the leaf.</summary>
		ProcessCertificatesWhileChecking = 0,
		/// <summary>Same as <see cref="ProcessCertificatesWhileChecking"/>.</summary>
		Complete = 0,
		/// <summary>The leaf only.</summary>
		CheckOnlyLeafCertificate = 1,
		/// <summary>The whole chain.</summary>
		CheckOnlyTrustedCertificate = 2,
		/// <summary>The whole chain, which must end in a root.</summary>
		CheckLeafCertificateAgainstTrusted = 3,
	}
}
