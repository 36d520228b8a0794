/*
 * Supplies the handlers that decide which client certificate chain, if any, to send when a server
 * asks for one. One shared instance sends nothing and another picks a certificate from the
 * personal store, while the factory methods wrap a caller-supplied chain after checking it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Rebex.Net;
using Rebex.Security.Certificates;

internal abstract class CertificateRequestHandlers
{
	/// <summary>
	/// With a private constructor on an abstract class, only the static members can be used.
	/// </summary>
	private CertificateRequestHandlers()
	{
	}

	public static readonly ICertificateRequestHandler NoRequest = new NullRequestHandler();
	public static readonly ICertificateRequestHandler SelectMatching = new MatchingRequestHandler();

	/// <summary>
	/// Rejects a null or empty chain and a chain whose first certificate has no private key; the
	/// FromCertificate overloads build a chain and pass it here, so they get the same checks.
	/// </summary>
	public static ICertificateRequestHandler FromChain(CertificateChain chain)
	{
		if (chain == null)
			throw new ArgumentNullException(StringLookup.GetString(1554));

		if (chain.Count == 0)
			throw new ArgumentException(StringLookup.GetString(1847), StringLookup.GetString(1554));

		if (!chain[0].HasPrivateKey())
			throw new ArgumentException(StringLookup.GetString(1827), StringLookup.GetString(1554));

		return new FixedRequestHandler(chain);
	}

	public static ICertificateRequestHandler FromCertificateAndEngine(Certificate certificate, CertificateChainEngine engine)
	{
		if (certificate == null)
			throw new ArgumentNullException(StringLookup.GetString(8521));

		CertificateChain chain = CertificateChain.BuildFrom(certificate, engine);
		return FromChain(chain);
	}

	public static ICertificateRequestHandler FromCertificate(Certificate certificate)
	{
		if (certificate == null)
			throw new ArgumentNullException(StringLookup.GetString(8521));

		CertificateChain chain = CertificateChain.BuildFrom(certificate);
		return FromChain(chain);
	}

	private class NullRequestHandler : ICertificateRequestHandler
	{
		public CertificateChain GetCertificateChain(TlsSocket3 socket, DistinguishedName[] issuers)
		{
			return null;
		}
	}

	private class MatchingRequestHandler : ICertificateRequestHandler
	{
		public CertificateChain GetCertificateChain(TlsSocket3 socket, DistinguishedName[] issuers)
		{
			// Candidates must be time-valid, have a private key, allow client authentication and
			// carry a validation result.
			CertificateFindOptions options = CertificateFindOptions.IsTimeValid | CertificateFindOptions.RequirePrivateKey | CertificateFindOptions.KeyUsageForClientAuthentication | CertificateFindOptions.RequireValidationResult;
			CertificateStore store = new CertificateStore(StoreName.My);

			Certificate[] certificates;
			// With no issuer list, every matching certificate qualifies; otherwise only
			// certificates from the listed issuers do, and the chain is built from the first hit.
			if (issuers == null || issuers.Length <= 0)
				certificates = store.FindAll(options);
			else
				certificates = store.FindByIssuers(issuers, options);

			if (certificates.Length == 0)
				return null;

			return CertificateChain.BuildFrom(certificates[0]);
		}
	}

	private class FixedRequestHandler : ICertificateRequestHandler
	{
		private readonly CertificateChain chain;

		public FixedRequestHandler(CertificateChain chain)
		{
			this.chain = chain;
		}

		public CertificateChain GetCertificateChain(TlsSocket3 socket, DistinguishedName[] issuers)
		{
			return chain;
		}
	}
}
