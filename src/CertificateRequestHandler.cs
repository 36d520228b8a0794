/*
 * Checks a TLS 1.3 certificate request and, when a request is present, builds the client's reply:
 * a certificate message, a certificate verify signature when a chain was chosen, and, through
 * BuildCertificateEntries, a finished message. BuildClientCertificates chooses a chain from the
 * request's authority names. It encodes and receives each message through the HandshakeMessage4
 * instance and adds message bodies to the HandshakeWriter transcript. Each message goes into the
 * caller's entries list, wrapped in a DisposableGuard with the cipher state. Steps return
 * Tls13Result values chained with Bind2, so each later step runs on the earlier step's result.
 */
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

internal static class CertificateRequestHandler
{
	public const string ZeroLengthContextError = "Certificate request context should have zero length.";

	public const string EmptyContextError = "Certificate request context cannot be empty.";

	private const string SignatureAlgorithmsRequiredError = "Required one SignatureAlgorithms extension.";

	private const string CertificateAuthoritiesCountError = "CertificateAuthorities extension - invalid number of extensions (expected 0 or 1).";

	/// <summary>
	/// Zero or one CertificateAuthorities extension passes; two or more give an illegal-parameter
	/// error.
	/// </summary>
	public static Tls13Result<UnitValue> ValidateCertificateAuthoritiesExtension(KeyExchangeMessage request)
	{
		IEnumerable<TlsExtension> extensions = request.GetExtensions(ExtensionType.CertificateAuthorities);
		if (extensions.Count() > 1)
		{
			return Tls13Error.IllegalParameter(StringLookup.GetString(62432));
		}
		return UnitValue.Instance;
	}

	/// <summary>
	/// Exactly one SignatureAlgorithms extension must be present, because BuildCertificateVerify
	/// reads it with Single(), which throws on zero or several.
	/// </summary>
	public static Tls13Result<UnitValue> ValidateSignatureAlgorithmsExtension(KeyExchangeMessage request)
	{
		IEnumerable<TlsExtension> extensions = request.GetExtensions(ExtensionType.SignatureAlgorithms);
		if (extensions.Count() != 1)
		{
			return Tls13Error.IllegalParameter(StringLookup.GetString(64534));
		}
		return UnitValue.Instance;
	}

	/// <summary>
	/// Any byte in the request context fails this check; ValidateRequestContextNotEmpty applies the
	/// opposite rule.
	/// </summary>
	public static Tls13Result<UnitValue> ValidateRequestContextIsZeroLength(KeyExchangeMessage request)
	{
		Segment<byte> context = request.RequestContext;
		if (context.Count > 0)
		{
			return Tls13Error.IllegalParameter(StringLookup.GetString(64750));
		}
		return UnitValue.Instance;
	}

	public static Tls13Result<UnitValue> ValidateRequestContextNotEmpty(KeyExchangeMessage request)
	{
		Segment<byte> context = request.RequestContext;
		if (context.Count == 0)
		{
			return Tls13Error.IllegalParameter(StringLookup.GetString(64889));
		}
		return UnitValue.Instance;
	}

	public static Tls13Result<List<DisposableGuard>> BuildClientCertificates(Option<KeyExchangeMessage> request, CipherState cipher, List<DisposableGuard> entries, CertificateIdentity identity, HandshakeWriter writer, HandshakeMessage4 messages)
	{
		// Without a request there is no client authentication, and the list comes back unchanged.
		if (request.IsNone)
		{
			return entries;
		}

		KeyExchangeMessage certificateRequest = request.GetValue();
		Option<CertificateChain> chain = BuildCertificateChainForAuthorities(identity, certificateRequest);
		// When no chain matches, an empty certificate list is still sent; chain stays None, so
		// BuildCertificateVerify later skips the signature.
		Segment<CertificateEntry> certificateEntries = chain.Match<Segment<CertificateEntry>>(
			c => identity.GetCertificateEntries(c, ChainRequestMode.Complete),
			() => Segment<CertificateEntry>.Empty);

		// The certificate message repeats the request's context bytes.
		CertificateMessage certificateMessage = new CertificateMessage(certificateRequest.RequestContext, certificateEntries);
		entries.Add(new DisposableGuard(certificateMessage, cipher));
		// The request and certificate bodies are hashed into the transcript here only when
		// HasRequestContext is true.
		if (certificateRequest.HasRequestContext())
		{
			writer.Update(certificateRequest.BodyView);
			writer.Update(certificateMessage.BodyView);
		}

		// The message is encoded and then passed to ReceiveMessage; the pair only carries both
		// results forward.
		Tls13Result<PairThree<HandshakeMessage2, UnitValue>> sent = MonadExtensions.Bind2<HandshakeMessage2, UnitValue, PairThree<HandshakeMessage2, UnitValue>>(
			messages.EncodeMessage(certificateMessage),
			message => messages.ReceiveMessage(message),
			(message, unit) => new PairThree<HandshakeMessage2, UnitValue>(message, unit));

		Tls13Result<PairFour<PairThree<HandshakeMessage2, UnitValue>, UnitValue>> recorded = MonadExtensions.Bind2<PairThree<HandshakeMessage2, UnitValue>, UnitValue, PairFour<PairThree<HandshakeMessage2, UnitValue>, UnitValue>>(
			sent,
			pair => AppendCertificateToTranscript(writer, certificateRequest, certificateMessage),
			(pair, unit) => new PairFour<PairThree<HandshakeMessage2, UnitValue>, UnitValue>(pair, unit));

		// The value returned is the same entries list passed in, now holding the certificate and
		// possibly the verify guard.
		return MonadExtensions.Bind2<PairFour<PairThree<HandshakeMessage2, UnitValue>, UnitValue>, List<DisposableGuard>, List<DisposableGuard>>(
			recorded,
			pair => BuildCertificateVerify(entries, certificateRequest, identity, chain, cipher, writer, messages),
			(pair, result) => result);
	}

	public static Option<CertificateChain> BuildCertificateChainForAuthorities(CertificateIdentity identity, KeyExchangeMessage request)
	{
		// SingleOrDefault throws on more than one extension, which
		// ValidateCertificateAuthoritiesExtension rules out; with no extension the authority list
		// is empty.
		TlsExtension extension = request.GetExtensions(ExtensionType.CertificateAuthorities).SingleOrDefault();
		Segment<DistinguishedName> authorities = extension != null
			? extension.GetValue<CertificateAuthoritiesExtension>().Authorities
			: Segment<DistinguishedName>.Empty;
		CertificateChain chain = identity.SelectClientCertificateChain(authorities, EntryState.Client);
		return chain;
	}

	private static Tls13Result<UnitValue> AppendCertificateToTranscript(HandshakeWriter writer, KeyExchangeMessage request, CertificateMessage certificate)
	{
		if (request.HasRequestContext())
		{
			writer.Update(request.BodyView);
			writer.Update(certificate.BodyView);
		}
		return UnitValue.Instance;
	}

	/// <summary>
	/// Builds the finished message, adds its guard to entries, and returns the same list.
	/// </summary>
	public static Tls13Result<List<DisposableGuard>> BuildCertificateEntries(List<DisposableGuard> entries, HandshakeSettings settings, CipherState cipher, bool include, HandshakeWriter writer, HandshakeMessage4 messages)
	{
		Tls13Result<PairFive<FinishedMessage, DisposableGuard>> added = MonadExtensions.Select<FinishedMessage, PairFive<FinishedMessage, DisposableGuard>>(
			BuildFinished(cipher.Resource, settings, writer, messages),
			finished => new PairFive<FinishedMessage, DisposableGuard>(finished, AddFinishedEntry(finished, cipher, entries, include)));

		return MonadExtensions.Select<PairFive<FinishedMessage, DisposableGuard>, List<DisposableGuard>>(
			added,
			pair => entries);
	}

	private static Tls13Result<List<DisposableGuard>> BuildCertificateVerify(List<DisposableGuard> entries, KeyExchangeMessage request, CertificateIdentity identity, Option<CertificateChain> chain, Option<CipherState> cipher, HandshakeWriter writer, HandshakeMessage4 messages)
	{
		// With no certificate sent, no CertificateVerify is produced.
		if (chain.IsNone)
		{
			return entries;
		}

		SignatureSchemeListExtension signatureAlgorithms = request.GetExtensions(ExtensionType.SignatureAlgorithms).Single().GetValue<SignatureSchemeListExtension>();
		RecordStore store = messages.SingleMessageOfType<RecordStore>().GetValue();
		// Intersect keeps the order of the server's list and drops schemes the local context
		// lacks; for example, a server list [A, B, C] and a local list [C, A] give [A, C].
		IEnumerable<CipherSuite> schemes = signatureAlgorithms.Schemes.Intersect(store.Context.SignatureSchemes);

		// The signature covers the transcript hash as it stands now, so the certificate body must
		// already be in the transcript for the signature to include it.
		CipherInfo signature = identity.SignCertificateVerify(chain.GetValue().LeafCertificate, schemes, writer.TranscriptHash, messages.Kind);
		CertificateVerifyMessage verify = new CertificateVerifyMessage(signature.Algorithm, signature.Data);
		entries.Add(new DisposableGuard(verify, cipher));

		Tls13Result<PairThree<HandshakeMessage2, UnitValue>> sent = MonadExtensions.Bind2<HandshakeMessage2, UnitValue, PairThree<HandshakeMessage2, UnitValue>>(
			messages.EncodeMessage(verify),
			message => messages.ReceiveMessage(message),
			(message, unit) => new PairThree<HandshakeMessage2, UnitValue>(message, unit));

		return MonadExtensions.Bind2<PairThree<HandshakeMessage2, UnitValue>, UnitValue, List<DisposableGuard>>(
			sent,
			pair => AppendCertificateVerifyToTranscript(writer, request, verify),
			(pair, unit) => entries);
	}

	/// <summary>
	/// Hashes the verify body only for requests with a context, matching the condition used for the
	/// certificate message.
	/// </summary>
	private static Tls13Result<UnitValue> AppendCertificateVerifyToTranscript(HandshakeWriter writer, KeyExchangeMessage request, CertificateVerifyMessage verify)
	{
		if (request.HasRequestContext())
		{
			writer.Update(verify.BodyView);
		}
		return UnitValue.Instance;
	}

	private static Tls13Result<FinishedMessage> BuildFinished(KeySet keys, HandshakeSettings settings, HandshakeWriter writer, HandshakeMessage4 messages)
	{
		TranscriptHash transcript = writer.TranscriptHash;
		// The finished verify data is a MAC over the current transcript hash, keyed by the key
		// set's MacState.
		Segment<byte> verifyData = settings.ComputeMac(keys.MacState, transcript, writer.HashAlgorithm);
		FinishedMessage finished = new FinishedMessage(verifyData);

		// The finished message is returned only after it has been encoded and received.
		return MonadExtensions.Bind2<HandshakeMessage2, UnitValue, FinishedMessage>(
			messages.EncodeMessage(finished),
			message => messages.ReceiveMessage(message),
			(message, unit) => finished);
	}

	private static DisposableGuard AddFinishedEntry(FinishedMessage finished, CipherState cipher, ICollection<DisposableGuard> entries, bool include)
	{
		// The include flag goes straight to the guard; this method does not read it.
		DisposableGuard entry = new DisposableGuard(finished, cipher, include);
		entries.Add(entry);
		return entry;
	}
}
