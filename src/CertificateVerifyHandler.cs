/*
 * Builds, signs, verifies and parses certificate data for a TLS 1.3 handshake using Rebex
 * certificates. CreateCertificateVerifyMessage turns a chain into X.509 entries through
 * GetCertificateEntries, and ParseCertificateChain rebuilds a chain from the entries it receives.
 * SignCertificateVerify and VerifyCertificateVerify both put a role-specific prefix in front of
 * the transcript hash. They then map the chosen scheme to a format, a hash and a padding through
 * three private switches, and all three must accept the scheme. Every public operation other than
 * Dispose and the two scheme queries checks the disposed flag first, so Dispose must come after
 * all other calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

#pragma warning disable SA1403 // File may only contain a single namespace
#pragma warning disable SA1101 // Prefix local calls with this - false positver for new C# syntax

internal class CertificateVerifyHandler : CertificateIdentity, IDisposable
{
	private const string DoesntProvideSignature = "No signature given.";
	private const string NoTranscriptHash = "No transcript hash given.";
	private const string NoAssociatedPrivateKey = "The certificate has no associated private key.";
	private const string CertificateChainCannotBeParsed = "Cannot parse given certificate chain.";
	private const string NoCertificateVerifier = "Certificate verifier was not specified.";
	private const string NoPossibleSignatureAlgorithms = "Server and client have no common signature algorithm for CertificateVerify.";

	private bool disposed;

	/// <summary>
	/// Eleven schemes that IsSupportedScheme reports as supported.
	/// </summary>
	private static readonly CipherSuite[] signatureSchemeSupportedByAlgorithms =
	{
		CipherSuite.EcdsaSecp256r1Sha256,
		CipherSuite.EcdsaSecp384r1Sha384,
		CipherSuite.EcdsaSecp521r1Sha512,
		CipherSuite.RsaPssRsaeSha256,
		CipherSuite.RsaPssRsaeSha384,
		CipherSuite.RsaPssRsaeSha512,
		CipherSuite.RsaPssPssSha256,
		CipherSuite.RsaPssPssSha384,
		CipherSuite.RsaPssPssSha512,
		CipherSuite.Ed25519,
		CipherSuite.Ed448
	};

	/// <summary>
	/// Per-key-type scheme lists returned by GetSignatureSchemes; their order decides which scheme
	/// SignCertificateVerify picks, because Intersect keeps the order of the certificate's list.
	/// </summary>
	private static readonly CipherSuite[] rsaSchemes = { CipherSuite.RsaPssRsaeSha256, CipherSuite.RsaPssRsaeSha384, CipherSuite.RsaPssRsaeSha512 };
	private static readonly CipherSuite[] rsaPssSchemes = { CipherSuite.RsaPssPssSha256, CipherSuite.RsaPssPssSha384, CipherSuite.RsaPssPssSha512 };
	private static readonly CipherSuite[] ecdsaSchemes = { CipherSuite.EcdsaSecp256r1Sha256, CipherSuite.EcdsaSecp384r1Sha384, CipherSuite.EcdsaSecp521r1Sha512 };
	private static readonly CipherSuite[] eddsaSchemes = { CipherSuite.Ed25519 };
	/// <summary>
	/// Holds one default-valued element, so for a certificate with an unrecognised key the scheme
	/// lookup in SignCertificateVerify ends at zero and throws.
	/// </summary>
	private static readonly CipherSuite[] unknownKeySchemes = new CipherSuite[1];

	/// <summary>
	/// Built once and shared by every call; both contexts are 33 characters, so each prefix is 64 +
	/// 33 + 1 = 98 bytes.
	/// </summary>
	private static readonly byte[] serverCertificateVerifyText = CreateVerifyPrefix("TLS 1.3, server CertificateVerify");
	private static readonly byte[] clientCertificateVerifyText = CreateVerifyPrefix("TLS 1.3, client CertificateVerify");

	#region Generic crypto methods

	/// <summary>
	/// Checks the role, then wraps the entries from GetCertificateEntries in a CertificateMessage
	/// that carries the given request context.
	/// </summary>
	public virtual CertificateMessage CreateCertificateVerifyMessage(CertificateChain certificateChain, ChainRequestMode mode, EntryState role, Segment<byte> requestContext)
	{
		ThrowIfDisposed();

		switch (role)
		{
			// A server must pass an empty request context, while a client may pass a non-empty
			// one.
			case EntryState.Server:
				if (!requestContext.IsEmpty)
					throw new ArgumentException(StringLookup.GetString(57420));
				break;
			case EntryState.Client:
				break;
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(57458));
		}

		var certificateEntries = GetCertificateEntries(certificateChain, mode);

		return new CertificateMessage(requestContext, certificateEntries.Copy());
	}

	public override Segment<CertificateEntry> GetCertificateEntries(CertificateChain certificateChain, ChainRequestMode mode)
	{
		ThrowIfDisposed();

		// A null chain is an argument error, but a chain without a leaf is reported as an illegal
		// TLS parameter.
		if (certificateChain == null)
			throw new ArgumentNullException(StringLookup.GetString(57453));
		if (certificateChain.LeafCertificate == null)
			throw new Tls13IllegalParameterException(StringLookup.GetString(57447));

		int certificatesToIterate;

		// The mode sets how many entries are sent, always taken from index 0 upward.
		switch (mode)
		{
			case ChainRequestMode.ProcessCertificatesWhileChecking:
				// With a root present the last entry is dropped but at least one is kept: 3
				// certificates give indexes 0 and 1, and a single certificate still gives index 0.
				certificatesToIterate = certificateChain.RootCertificate == null ? certificateChain.Count : Math.Max(1, certificateChain.Count - 1);
				break;
			case ChainRequestMode.CheckOnlyLeafCertificate:
				certificatesToIterate = 1;
				break;
			case ChainRequestMode.CheckOnlyTrustedCertificate:
				certificatesToIterate = certificateChain.Count;
				break;

			case ChainRequestMode.CheckLeafCertificateAgainstTrusted:
				// This mode requires a root and then sends the whole chain.
				if (certificateChain.RootCertificate == null)
					throw new Tls13IllegalParameterException(StringLookup.GetString(57407));
				certificatesToIterate = certificateChain.Count;
				break;

			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(57559));
		}

		var certificateEntries = new List<CertificateEntry>();

		for (int index = 0; index < certificatesToIterate; index++)
		{
			CertificateEntry readyCertificateEntry = CreateCertificateEntry(certificateChain[index]);
			certificateEntries.Add(readyCertificateEntry);
		}

		return certificateEntries.ToArray();
	}

	/// <summary>
	/// Signs the transcript hash for the given role with the certificate's private key and returns
	/// the signature together with the chosen scheme.
	/// </summary>
	public override CipherInfo SignCertificateVerify(Certificate certificate, IEnumerable<CipherSuite> peerSchemes, Segment<byte> transcriptHash, EntryState role)
	{
		ThrowIfDisposed();

		if (certificate == null)
			throw new ArgumentNullException(StringLookup.GetString(57549));
		if (transcriptHash.IsEmpty)
			throw new Tls13IllegalParameterException(StringLookup.GetString(57544));

		if (!certificate.HasPrivateKey())
			throw new Tls13IllegalParameterException(StringLookup.GetString(57582));

		// The certificate's list sets the preference: for an RSA key with a peer offering
		// RsaPssRsaeSha384 and RsaPssRsaeSha256, the result is RsaPssRsaeSha256 because it comes
		// first in rsaSchemes.
		var scheme = GetSignatureSchemes(certificate).Intersect(peerSchemes).FirstOrDefault();

		// Zero means no usable scheme, either because the lists share none or because the key type
		// was unrecognised.
		if (scheme == 0)
			throw new Tls13IllegalParameterException(StringLookup.GetString(57535));

		byte[] prefixText;

		// The signer's own role selects the prefix, so a server signs with the server context.
		switch (role)
		{
			case EntryState.Client:
				prefixText = clientCertificateVerifyText;
				break;
			case EntryState.Server:
				prefixText = serverCertificateVerifyText;
				break;
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(57458));
		}

		// Prefix first, then the transcript hash; with a 32-byte hash this is 98 + 32 = 130 bytes.
		var dataToSignal = new byte[prefixText.Length + transcriptHash.Count];

		System.Buffer.BlockCopy(prefixText, 0, dataToSignal, 0, prefixText.Length);
		System.Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, dataToSignal, prefixText.Length, transcriptHash.Count);

		// Each of the three lookups throws for Ed448 or for a scheme outside its switch, so
		// nothing is signed in those cases.
		var sp = new SignatureParameters
		{
			Format = GetSignatureFormat(scheme),
			HashAlgorithm = GetHashAlgorithm(scheme),
			PaddingScheme = GetPaddingScheme(scheme)
		};

		var signedTranscriptHash = certificate.SignData(dataToSignal, sp);

		return new CipherInfo(signedTranscriptHash, scheme);
	}

	/// <summary>
	/// Rebuilds a chain in received order; empty input yields an empty option rather than an empty
	/// chain.
	/// </summary>
	public override Option<CertificateChain> ParseCertificateChain(Segment<CertificateEntry> entries)
	{
		ThrowIfDisposed();

		if (entries.IsEmpty)
			return Option<CertificateChain>.Empty;

		var chain = new CertificateChain();

		foreach (var readyCertificateEntry in entries)
		{
			switch (readyCertificateEntry.Kind)
			{
				case ProtocolFlag.X509:
					try
					{
						var encoded = readyCertificateEntry.Certificate.ToArray();
						var certificate = new Certificate(encoded);
						chain.Add(certificate);
					}
					catch (CertificateException)
					{
						// One certificate that fails to parse discards the whole chain and returns
						// an empty option instead of throwing.
						return Option<CertificateChain>.Empty;
					}
					catch (Exception e)
					{
						// Any other failure becomes a decode-error exception that keeps the
						// original as its inner exception.
						throw new Tls13DecodeErrorException(StringLookup.GetString(57715), e);
					}
					break;

				case ProtocolFlag.RawPublicKey:
					// Raw public keys are rejected with an unsupported-certificate alert.
					throw CreateProtocolException(StringLookup.GetString(57613), AlertCode.UnsupportedCertificate);

				default:
					throw new ArgumentOutOfRangeException(StringLookup.GetString(57637));
			}
		}

		return chain;
	}

	/// <summary>
	/// Checks a peer's signature, where role names the verifying side rather than the signer.
	/// </summary>
	public override bool VerifyCertificateVerify(Certificate certificate, Segment<byte> signature, CipherSuite scheme, Segment<byte> transcriptHash,
		EntryState role)
	{
		ThrowIfDisposed();

		if (certificate == null)
			throw new ArgumentNullException(StringLookup.GetString(57549));
		if (signature.IsEmpty)
			throw new Tls13IllegalParameterException(StringLookup.GetString(57807));
		if (transcriptHash.IsEmpty)
			throw new Tls13IllegalParameterException(StringLookup.GetString(57544));

		byte[] prefixText;

		// The prefix is the peer's: a client checks the server's signature, so it uses the server
		// context, and a server uses the client one, the mirror of SignCertificateVerify.
		switch (role)
		{
			case EntryState.Client:
				prefixText = serverCertificateVerifyText;
				break;
			case EntryState.Server:
				prefixText = clientCertificateVerifyText;
				break;
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(57458));
		}

		var dataToCheck = new byte[prefixText.Length + transcriptHash.Count];

		System.Buffer.BlockCopy(prefixText, 0, dataToCheck, 0, prefixText.Length);
		System.Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, dataToCheck, prefixText.Length, transcriptHash.Count);

		// Same scheme mapping as signing; Ed448 or an unlisted scheme throws here instead of
		// returning false.
		var sp = new SignatureParameters
		{
			Format = GetSignatureFormat(scheme),
			HashAlgorithm = GetHashAlgorithm(scheme),
			PaddingScheme = GetPaddingScheme(scheme)
		};

		var verificationResult = certificate.VerifyData(dataToCheck, signature.ToArray(), sp);

		return verificationResult;
	}

	/// <summary>
	/// Returns null after the disposed check, for any issuer list or role.
	/// </summary>
	public override CertificateChain SelectClientCertificateChain(Segment<DistinguishedName> issuers, EntryState role)
	{
		ThrowIfDisposed();
		return null;
	}

	/// <summary>
	/// Throws after the disposed check for every input, so callers cannot use this handler to
	/// validate chains.
	/// </summary>
	public override CertificateAlert ValidateCertificateChain(CertificateChain certificateChain, HostName hostName)
	{
		ThrowIfDisposed();
		throw new InvalidOperationException(StringLookup.GetString(57851));
	}

	/// <summary>
	/// Does not check the disposed flag.
	/// </summary>
	public override bool IsSupportedScheme(CipherSuite scheme)
	{
		return signatureSchemeSupportedByAlgorithms.Any(a => a == scheme);
	}

	/// <summary>
	/// Schemes come from the leaf's key type, so an unrecognised key matches only the zero scheme,
	/// and two key types throw a handshake failure here as well.
	/// </summary>
	public override bool HasLeafSignatureScheme(CertificateChain certificateChain, CipherSuite scheme)
	{
		return GetSignatureSchemes(certificateChain.LeafCertificate).Any(b => b == scheme);
	}
	#endregion

	/// <summary>
	/// Repeated calls do nothing; Dispose(true) runs once, and afterwards every guarded method
	/// throws.
	/// </summary>
	public override void Dispose()
	{
		if (disposed)
			return;

		Dispose(true);
		disposed = true;
	}

	protected void ThrowIfDisposed()
	{
		if (disposed)
			ExceptionHelpers.ThrowDisposed(GetType());
	}

	/// <summary>
	/// Empty hook for derived classes, called with true only from Dispose.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
	}

	/// <summary>
	/// Every RSA and ECDSA scheme maps to Pkcs and Ed25519 maps to Raw; Ed448 raises a fatal
	/// handshake-failure alert, and any other value raises an argument error.
	/// </summary>
	private static SignatureFormat GetSignatureFormat(CipherSuite scheme)
	{
		switch (scheme)
		{
			case CipherSuite.RsaPkcs1Sha1:
			case CipherSuite.EcdsaSha1:
			case CipherSuite.RsaPkcs1Sha256:
			case CipherSuite.EcdsaSecp256r1Sha256:
			case CipherSuite.RsaPkcs1Sha384:
			case CipherSuite.EcdsaSecp384r1Sha384:
			case CipherSuite.RsaPkcs1Sha512:
			case CipherSuite.EcdsaSecp521r1Sha512:
			case CipherSuite.RsaPssRsaeSha256:
			case CipherSuite.RsaPssRsaeSha384:
			case CipherSuite.RsaPssRsaeSha512:
			case CipherSuite.RsaPssPssSha256:
			case CipherSuite.RsaPssPssSha384:
			case CipherSuite.RsaPssPssSha512:
				return SignatureFormat.Pkcs;
			case CipherSuite.Ed25519:
				return SignatureFormat.Raw;
			case CipherSuite.Ed448:
				throw CreateHandshakeFailure(StringLookup.GetString(57747));
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(8559));
		}
	}

	private static SignaturePaddingScheme GetPaddingScheme(CipherSuite scheme)
	{
		switch (scheme)
		{
			case CipherSuite.RsaPkcs1Sha1:
			case CipherSuite.RsaPkcs1Sha256:
			case CipherSuite.RsaPkcs1Sha384:
			case CipherSuite.RsaPkcs1Sha512:
			case CipherSuite.RsaPssRsaeSha256:
			case CipherSuite.RsaPssRsaeSha384:
			case CipherSuite.RsaPssRsaeSha512:
			case CipherSuite.RsaPssPssSha256:
			case CipherSuite.RsaPssPssSha384:
			case CipherSuite.RsaPssPssSha512:
				return SignaturePaddingScheme.Pss;
			case CipherSuite.EcdsaSha1:
			case CipherSuite.EcdsaSecp256r1Sha256:
			case CipherSuite.EcdsaSecp384r1Sha384:
			case CipherSuite.EcdsaSecp521r1Sha512:
			case CipherSuite.Ed25519:
				return SignaturePaddingScheme.Default;
			case CipherSuite.Ed448:
				throw CreateHandshakeFailure(StringLookup.GetString(57747));
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(8559));
		}
	}

	/// <summary>
	/// The hash follows the digest in the scheme name; Ed25519 maps to SHA512.
	/// </summary>
	private static HashingAlgorithmId GetHashAlgorithm(CipherSuite scheme)
	{
		switch (scheme)
		{
			case CipherSuite.RsaPkcs1Sha1:
			case CipherSuite.EcdsaSha1:
				return HashingAlgorithmId.SHA1;
			case CipherSuite.RsaPkcs1Sha256:
			case CipherSuite.EcdsaSecp256r1Sha256:
			case CipherSuite.RsaPssRsaeSha256:
			case CipherSuite.RsaPssPssSha256:
				return HashingAlgorithmId.SHA256;
			case CipherSuite.RsaPkcs1Sha384:
			case CipherSuite.EcdsaSecp384r1Sha384:
			case CipherSuite.RsaPssRsaeSha384:
			case CipherSuite.RsaPssPssSha384:
				return HashingAlgorithmId.SHA384;
			case CipherSuite.RsaPkcs1Sha512:
			case CipherSuite.EcdsaSecp521r1Sha512:
			case CipherSuite.RsaPssRsaeSha512:
			case CipherSuite.RsaPssPssSha512:
			case CipherSuite.Ed25519:
				return HashingAlgorithmId.SHA512;
			case CipherSuite.Ed448:
				throw CreateHandshakeFailure(StringLookup.GetString(57747));
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(8559));
		}
	}

	/// <summary>
	/// Wraps the raw certificate bytes as an X.509 entry with empty byte and extension segments.
	/// </summary>
	private static CertificateEntry CreateCertificateEntry(Certificate certificate)
	{
		return new CertificateEntry(ProtocolFlag.X509, Segment<byte>.Empty, certificate.GetRawCertData(), Segment<TlsExtension>.Empty);
	}

	private static string GetKeyAlgorithmOid(Certificate certificate)
	{
		return certificate.GetPublicKeyAlgorithm().Oid.Value;
	}

	/// <summary>
	/// Compares the key algorithm OID against looked-up strings: two matches return a scheme list,
	/// two throw a handshake failure, and a null or unmatched OID gives unknownKeySchemes.
	/// </summary>
	private static CipherSuite[] GetSignatureSchemes(Certificate certificate)
	{
		string oid = GetKeyAlgorithmOid(certificate);

		if (oid != null)
		{
			if (oid == StringLookup.GetString(11644))
				return rsaSchemes;
			if (oid == StringLookup.GetString(57777))
				throw CreateHandshakeFailure(StringLookup.GetString(57947));
			if (oid == StringLookup.GetString(11737))
				return ecdsaSchemes;
			if (oid == StringLookup.GetString(8308))
				throw CreateHandshakeFailure(StringLookup.GetString(57887));
		}

		return unknownKeySchemes;
	}

	private static Tls13Exception CreateHandshakeFailure(string message)
	{
		return CreateProtocolException(message, AlertCode.HandshakeFailure);
	}

	/// <summary>
	/// Every protocol exception built here carries a fatal alert with the given code.
	/// </summary>
	private static Tls13Exception CreateProtocolException(string message, AlertCode description)
	{
		return new Tls13Exception(message, new CipherSpec2(TlsAlertLevel.Fatal, description));
	}

	/// <summary>
	/// Layout is 64 bytes of 0x20, then the ASCII context, then one byte left zero by array
	/// initialisation that separates the context from the hash appended later.
	/// </summary>
	private static byte[] CreateVerifyPrefix(string context)
	{
		var prefix = new byte[64 + context.Length + 1];
		for (int i = 0; i < 64; i++)
			prefix[i] = 0x20;
		Encoding.ASCII.GetBytes(context, 0, context.Length, prefix, 64);
		return prefix;
	}
}
