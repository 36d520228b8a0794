using System;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Default certificate finder: looks for the certificate a subject identifier names in the given
/// store (the current user's personal store when none is given) and builds its chain.
/// </summary>
internal class BaseCertificateFinder : ICertificateFinder
{
	internal static readonly BaseCertificateFinder Instance = new BaseCertificateFinder();

	private BaseCertificateFinder()
	{
	}

	public CertificateChain FindCertificateChain(SubjectIdentifier subjectIdentifier, CertificateStore store)
	{
		if (store != null)
			return FindInStore(subjectIdentifier, store);

		// The personal store is a Windows system store.
		if (Environment.OSVersion.Platform != PlatformID.Win32NT || !CertificateStore.Exists(StoreName.My, CertificateChainEngine.CurrentUser))
			return null;

		using (CertificateStore personal = new CertificateStore(StoreName.My, CertificateChainEngine.CurrentUser))
		{
			return FindInStore(subjectIdentifier, personal);
		}
	}

	private static CertificateChain FindInStore(SubjectIdentifier subjectIdentifier, CertificateStore store)
	{
		foreach (Certificate certificate in store.FindAll(CertificateFindOptions.None))
		{
			if (Matches(subjectIdentifier, certificate))
				return CertificateChain.Build(certificate, store, CertificateChain.GetDefaultEngine());
		}
		return null;
	}

	private static bool Matches(SubjectIdentifier subjectIdentifier, Certificate certificate)
	{
		switch (subjectIdentifier.Type)
		{
			case SubjectIdentifierType.IssuerAndSerialNumber:
				return subjectIdentifier.Issuer.Equals(certificate.GetIssuer())
					&& IntegerValue.AreEqual(subjectIdentifier.SerialNumber, certificate.GetSerialNumber());
			case SubjectIdentifierType.SubjectKeyIdentifier:
				return IntegerValue.AreEqual(subjectIdentifier.SubjectKeyIdentifier, certificate.GetKeyIdentifier());
			case SubjectIdentifierType.PublicKey:
				return IntegerValue.AreEqual(subjectIdentifier.PublicKey, certificate.GetPublicKeyInfo().GetKeyBytes());
			default:
				return false;
		}
	}
}
