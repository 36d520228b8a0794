/*
 * Decides whether a server certificate chain is accepted, and remembers the hash of the last
 * accepted leaf certificate so that the same certificate is accepted again at once. Otherwise the
 * checks run in order. The accept-all setting comes first. Next, when TLS is enabled, a handler
 * reached through context.ConfigureTls may set an outcome. If neither step decides, the inner or
 * configured verifier is used. Standard validation is routed to
 * CertificateValidation.ValidateChain, with a strict or loose key-usage policy.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class CertificateVerifierAdapter : ICertificateVerifier
{

    private readonly ISecurityContext context;
    private readonly ICertificateVerifier innerVerifier;
    private string acceptedCertificateHash;

    public CertificateVerifierAdapter(ISecurityContext context, ICertificateVerifier innerVerifier)
    {
        this.context = context;
        this.innerVerifier = innerVerifier;
    }

    public CertificateAlert Verify(TlsSocket3 socket, string commonName, CertificateChain chain)
    {
        // BitConverter.ToString gives hyphen-separated hex pairs, so the cache compares text such
        // as "0A-1B-…".
        string certificateHash = BitConverter.ToString(chain.LeafCertificate.GetHash());
        if (acceptedCertificateHash != null && acceptedCertificateHash == certificateHash)
        {
            return CertificateAlert.Accept;
        }

        Nullable<CertificateAlert> result = null;
        var settings = context.SslSettings;
        var options = settings.SslServerCertificateValidationOptions;
        if (settings.SslAcceptAllCertificates)
        {
            result = CertificateAlert.Accept;
        }
        else if (context.IsTlsEnabled)
        {
            var args = new ValidationEventArgs(socket, commonName, chain, options);
            context.ConfigureTls(args);
            result = args.Result;
        }

        if (!result.HasValue)
        {
            // A verifier given to the constructor takes priority over the one in the current
            // settings.
            var verifier = innerVerifier != null ? innerVerifier : settings.SslServerCertificateVerifier;
            if (verifier == CertificateValidation.StandardValidation)
            {
                var policy = settings.SslStrictKeyUsageValidation ? UsageCheckPolicy.Strict : UsageCheckPolicy.Loose;
                result = CertificateValidation.ValidateChain(socket, commonName, chain, options, policy);
            }
            else
            {
                result = verifier.Verify(socket, commonName, chain);
            }
        }

        if (result.Value == CertificateAlert.Accept)
        {
            // Only an accepted certificate is cached; a rejection leaves any earlier cached hash
            // in place.
            acceptedCertificateHash = certificateHash;
        }

        return result.Value;
    }

    /// <summary>
    /// Exposes the protected Outcome of the base class as Result, so that the adapter can read what
    /// the handler decided, or null if it decided nothing.
    /// </summary>
    private class ValidationEventArgs : KeyExchangeContext
    {

        public Nullable<CertificateAlert> Result
        {
            get
            {
                return Outcome;
            }
        }

        public ValidationEventArgs(TlsSocket3 socket, string commonName, CertificateChain chain, ValidationOptions options) : base(socket, commonName, chain)
        {
            ValidationOptions = options;
        }
    }
}
