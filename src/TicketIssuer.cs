using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

/// <summary>
/// Issues resumption tickets and prepares their cipher states.
/// </summary>
internal class TicketIssuer : MessageBuilder, IDisposable
{
    /// <summary>
    /// These collaborators are not disposed by this class.
    /// </summary>
    private readonly IRecordProtector mKeyDerivation;
    private readonly HashResolver mHashResolver;
    private readonly KeyProvider3 mKeyProvider;
    private bool mDisposed;

    /// <summary>
    /// Constructs the issuer.
    /// </summary>
    /// <param name="keyDerivation">Derives keys.</param>
    /// <param name="hashResolver">Creates hashing writers.</param>
    /// <param name="keyProvider">Creates cipher states.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public TicketIssuer(IRecordProtector keyDerivation, HashResolver hashResolver, KeyProvider3 keyProvider)
    {
        if (keyDerivation == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60733));
        }
        if (hashResolver == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(58259));
        }
        if (keyProvider == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60717));
        }
        mKeyDerivation = keyDerivation;
        mHashResolver = hashResolver;
        mKeyProvider = keyProvider;
        mDisposed = false;
    }

    /// <summary>
    /// Issues a ticket for the given cipher state.
    /// </summary>
    /// <param name="settings">Ticket settings.</param>
    /// <param name="state">Cipher state of the current session.</param>
    /// <param name="identity">Identity of the session.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public SessionTicket Issue(TicketSettings settings, CipherState state, TicketIdentity identity)
    {
        ThrowIfDisposed();
        if (settings == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60584));
        }
        if (state == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60890));
        }
        if (identity == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60878));
        }

        // The resumption secret is expanded from the session key set's Counter value with the
        // ticket nonce as context.
        KeySet keys = state.Resource;
        using (HashComputer2 hash = new HashComputer2(state.HashAlgorithm))
        {
            // The output length follows the digest size of the session's hash algorithm.
            Secret secret = mKeyDerivation.ExpandLabel(new EncryptionContext((Secret)keys.Counter, Tls13Constants.Resumption,
                new ValidatedBytes(settings.Nonce), (int)HashDigestExtensions.ToHashDigest(hash), hash));
            KeyMaterial material = new KeyMaterial(secret.Bytes);
            // Each ticket reads UTC time, so issue and expiry are in UTC.
            return new SessionTicket(settings, identity, material, UtcClock.GetUtcNowProvider());
        }
    }

    /// <summary>
    /// Prepares the cipher states for all given tickets.
    /// </summary>
    /// <param name="tickets">Tickets to prepare.</param>
    /// <param name="transcript">Transcript to hash.</param>
    public IEnumerable<IssuedTicket> IssueAll(IEnumerable<SessionTicket> tickets, Segment<byte> transcript)
    {
        ThrowIfDisposed();
        // ToArray makes every cipher state now, before any result is read, so later disposal of
        // this issuer does not affect them.
        return tickets.Select(ticket => CreateTicket(ticket, transcript)).ToArray();
    }

    private IssuedTicket CreateTicket(SessionTicket ticket, Segment<byte> transcript)
    {
        HashingAlgorithmId hashAlgorithm = ticket.Identity.HashAlgorithm;
        using (HandshakeWriter writer = mHashResolver.CreateWriter(hashAlgorithm))
        {
            // The writer has to hold the transcript hash before it is passed to the key provider.
            writer.Update(transcript);
            // Throws if the ticket's material was never initialized.
            CipherState state = mKeyProvider.CreateInitialState(EntryState.Client, (InputKeyMaterial)ticket.Material, writer);
            return new IssuedTicket(ticket, state);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        mDisposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (mDisposed)
        {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
}
