/*
 * Builds the pre-shared-key extension of a ClientHello. CreateRequestFromItems makes one identity
 * per ticket, each with a binder taken from a buffer cached per hash algorithm.
 * CreateSignedRequest issues the tickets and derives a binder for each one over the hello's binder
 * bytes. It then adds the extension and returns the updated hello together with the issued
 * tickets.
 */
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

internal static class SignatureRequestFactory
{
	public static Tls13Result<SignedRequest> CreateSignedRequest(
		ClientHelloMessage clientHello,
		IEnumerable<SessionTicket> tickets,
		Segment<PskIdentity> identities,
		MessageBuilder builder,
		CertificateVerifier verifier)
	{
		IEnumerable<IssuedTicket> issued = builder.IssueAll(tickets, Segment<byte>.Empty);
		Tls13Result<ClientHelloMessage> result = CreateSignatureRequest(clientHello, issued, identities, Segment<byte>.Empty, verifier);
		return MonadExtensions.Select<ClientHelloMessage, SignedRequest>(
			result,
			delegate(ClientHelloMessage message)
			{
				return new SignedRequest(message, issued);
			});
	}

	public static Tls13Result<ClientHelloMessage> CreateSignatureRequest(
		ClientHelloMessage clientHello,
		IEnumerable<IssuedTicket> tickets,
		Segment<PskIdentity> identities,
		Segment<byte> prefix,
		CertificateVerifier verifier)
	{
		// Binders are derived over prefix followed by clientHello.Binders; CreateSignedRequest
		// passes an empty prefix, so there only the hello's binder bytes count.
		Segment<byte> transcript = SegmentExtensions.Concat<byte>(prefix, clientHello.Binders);

		IEnumerable<PairOne<BinderSecret, HashingAlgorithmId>> secrets = tickets.Select(
			t => new PairOne<BinderSecret, HashingAlgorithmId>(t.Ticket.Resource.Transform, t.Algorithm));

		// ToArray derives every binder at once, one per ticket in ticket order; the extension
		// pairs binder i with identity i, so identities must follow the same ticket order.
		OpaqueBytes[] binders = secrets.Select(
			s => verifier.DeriveSecret((Secret)s.LeftValue, transcript, s.RightValue)).ToArray();

		var extension = new PreSharedKeyExtension(new PreSharedKeyIdentitiesAndBinders(identities, (Segment<OpaqueBytes>)binders));
		return (Tls13Result<ClientHelloMessage>)clientHello.AddExtension(extension);
	}

	public static PreSharedKeyExtension CreateRequestFromItems(IEnumerable<SessionTicket> tickets)
	{
		PskIdentity[] identities = tickets.Select(t => new PskIdentity(t.Settings.Secret, t.ObfuscatedTicketAge)).ToArray();

		OpaqueBytes[] binders = tickets.Select(
			t =>
			{
				Segment<byte> buffer = HashBufferCache.GetBuffer(t.Identity.HashAlgorithm);
				return new OpaqueBytes(buffer);
			}).ToArray();

		var identitiesAndBinders = new PreSharedKeyIdentitiesAndBinders((Segment<PskIdentity>)identities, (Segment<OpaqueBytes>)binders);
		return new PreSharedKeyExtension(identitiesAndBinders, true);
	}
}
