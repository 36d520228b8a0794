/*
 * Adapts the TLS socket's certificate callbacks to handlers in the settings: client certificate
 * selection goes to the settings' request handler and chain validation goes to its verifier, and
 * each call receives the socket the builder was created for.
 */
using System;

using Rebex.Security.Certificates;

/// <summary>
/// Forwards certificate selection and verification to the configured handlers.
/// </summary>
internal class CertificateChainBuilder : CertificateVerifyHandler
{
	private readonly TlsSocket3 socket;
	private readonly TlsSettings settings;

	public CertificateChainBuilder(TlsSocket3 socket, TlsSettings settings)
	{
		if (socket == null)
			throw new ArgumentNullException(StringLookup.GetString(26998));
		if (settings == null)
			throw new ArgumentNullException(StringLookup.GetString(58776));
		this.socket = socket;
		this.settings = settings;
	}

	public override CertificateChain SelectClientCertificateChain(Segment<DistinguishedName> issuers, EntryState state)
	{
		return this.settings.CertificateRequestHandler.GetCertificateChain(this.socket, issuers.ToArray());
	}

	public override CertificateAlert ValidateCertificateChain(CertificateChain chain, HostName hostName)
	{
		this.ThrowIfDisposed();
		// An unset host name is passed to the verifier as an empty string rather than being
		// skipped.
		string name = hostName.IsSet ? (string)hostName : string.Empty;
		return this.settings.CertificateVerifier.Verify(this.socket, name, chain);
	}
}
