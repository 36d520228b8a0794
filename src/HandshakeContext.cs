/*
 * Bundles what a handshake step works with: the stream entry it came from, the messages to send as
 * guards, and optional certificate chains, session tickets and ciphers. Every constructor funnels
 * into the five-argument one. That one rejects a null entry, copies the entry's Key and Content
 * into ContentType and Sessions, and turns null options into empty ones. Overloads that take bare
 * messages wrap each one in a guard first.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

internal partial class HandshakeContext
{
	public HandshakeContext(IStreamEntry context, Segment<HandshakeMessage2> messages)
		: this(context, messages, Option<CertificateChain>.Empty)
	{
	}

	public HandshakeContext(IStreamEntry context, Segment<HandshakeMessage2> messages, Option<CertificateChain> certificateChains)
		: this(context, ToGuards(messages), certificateChains, Option<SessionTicket>.Empty, Option<TlsCipher>.Empty)
	{
	}

	public HandshakeContext(IStreamEntry context)
		: this(context, Option<TlsCipher>.Empty)
	{
	}

	public HandshakeContext(IStreamEntry context, Option<TlsCipher> ciphers)
		: this(context, Segment<DisposableGuard>.Empty, Option<CertificateChain>.Empty, Option<SessionTicket>.Empty, ciphers)
	{
	}

	public HandshakeContext(IStreamEntry context, Option<CertificateChain> certificateChains)
		: this(context, Segment<HandshakeMessage2>.Empty, certificateChains)
	{
	}

	/// <summary>
	/// A single message becomes a one-element segment and goes through the same wrapping as a list
	/// of messages.
	/// </summary>
	public HandshakeContext(IStreamEntry context, HandshakeMessage2 message)
		: this(context, (Segment<HandshakeMessage2>)new HandshakeMessage2[] { message }, Option<CertificateChain>.Empty)
	{
	}

	public HandshakeContext(IStreamEntry context, Segment<DisposableGuard> connections)
		: this(context, connections, Option<CertificateChain>.Empty, Option<SessionTicket>.Empty, Option<TlsCipher>.Empty)
	{
	}

	public HandshakeContext(
		IStreamEntry context,
		Segment<DisposableGuard> connections,
		Option<CertificateChain> certificateChains,
		Option<SessionTicket> extensions,
		Option<TlsCipher> ciphers)
	{
		if (context == null)
			throw new ArgumentNullException(StringLookup.GetString(51797));

		Context = context;
		// ContentType and Sessions take the entry's Key and Content once, at construction; they
		// are not read from Context again afterwards.
		ContentType = context.Key;
		Sessions = context.Content;
		// Connections is stored as given; unlike the three options, it gets no null replacement.
		Connections = connections;
		// A null option from a caller is replaced with Empty, so readers can match on these
		// properties without null checks.
		CertificateChains = certificateChains ?? Option<CertificateChain>.Empty;
		Extensions = extensions ?? Option<SessionTicket>.Empty;
		Ciphers = ciphers ?? Option<TlsCipher>.Empty;
	}

	public HandshakeContext(IStreamEntry context, Option<SessionTicket> extensions)
		: this(context, Segment<DisposableGuard>.Empty, Option<CertificateChain>.Empty, extensions, Option<TlsCipher>.Empty)
	{
	}

	public HandshakeContext(IStreamEntry context, Segment<DisposableGuard> connections, Option<CertificateChain> certificateChains)
		: this(context, connections, certificateChains, Option<SessionTicket>.Empty, Option<TlsCipher>.Empty)
	{
	}

	/// <summary>
	/// Wraps each message in a guard without its own cipher state, so it is sent under the
	/// current one.
	/// </summary>
	private static Segment<DisposableGuard> ToGuards(Segment<HandshakeMessage2> messages)
	{
		// The two-argument guard constructor leaves IsDirty false, so disposing these guards never
		// disposes a cipher state; an empty segment yields an empty array.
		DisposableGuard[] guards = new DisposableGuard[messages.Count];
		for (int i = 0; i < guards.Length; i++)
			guards[i] = new DisposableGuard(messages[i], Option<CipherState>.Empty);
		return (Segment<DisposableGuard>)guards;
	}

	public Option<SessionTicket> Extensions { get; private set; }

	public Option<TlsCipher> Ciphers { get; private set; }

	public EntryKind ContentType { get; private set; }

	public IStreamEntry Context { get; private set; }

	public Segment<DisposableGuard> Connections { get; private set; }

	public Option<CipherState> Sessions { get; private set; }

	public Option<CertificateChain> CertificateChains { get; private set; }

	public override string ToString()
	{
		// Only ContentType appears in the text, not the messages or the options.
		return StringUtilities.Format(StringLookup.GetString(51787), new object[] { ContentType });
	}
}
