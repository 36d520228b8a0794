using System;
using System.Collections.Generic;

using Rebex.Security.Certificates;

/// <summary>
/// The certificate side of the TLS 1.3 handshake: builds and parses Certificate entries, picks the
/// client chain, validates the peer chain, and signs and checks CertificateVerify.
/// </summary>
internal abstract class CertificateIdentity : IDisposable
{
	public abstract Segment<CertificateEntry> GetCertificateEntries(CertificateChain certificateChain, ChainRequestMode mode);

	public abstract CipherInfo SignCertificateVerify(Certificate certificate, IEnumerable<CipherSuite> peerSchemes, Segment<byte> transcriptHash, EntryState role);

	public abstract Option<CertificateChain> ParseCertificateChain(Segment<CertificateEntry> entries);

	public abstract bool VerifyCertificateVerify(Certificate certificate, Segment<byte> signature, CipherSuite scheme, Segment<byte> transcriptHash, EntryState role);

	public abstract CertificateChain SelectClientCertificateChain(Segment<DistinguishedName> issuers, EntryState role);

	public abstract CertificateAlert ValidateCertificateChain(CertificateChain certificateChain, HostName hostName);

	public abstract bool IsSupportedScheme(CipherSuite scheme);

	public abstract bool HasLeafSignatureScheme(CertificateChain certificateChain, CipherSuite scheme);

	public abstract void Dispose();
}
