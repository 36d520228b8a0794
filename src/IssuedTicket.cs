using System;
using Rebex.Security.Cryptography;

/// <summary>
/// A ticket paired with its cipher state.
/// </summary>
internal sealed class IssuedTicket
{
    private SessionTicket mSession;
    private CipherState mTicket;

    /// <summary>
    /// Pairs the ticket with its cipher state.
    /// </summary>
    /// <param name="session">The ticket.</param>
    /// <param name="ticket">The cipher state.</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"><paramref name="ticket"/> has a wrong direction.</exception>
    public IssuedTicket(SessionTicket session, CipherState ticket)
    {
        if (session == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60922));
        }
        if (ticket == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60908));
        }
        // Only cipher states built for resumption are paired with a ticket.
        if (ticket.Direction != ItemKey.Early)
        {
            throw new ArgumentException(StringLookup.GetString(60908));
        }
        Session = session;
        Ticket = ticket;
    }

    /// <summary>
    /// The ticket.
    /// </summary>
    public SessionTicket Session
    {
        get { return mSession; }
        private set { mSession = value; }
    }

    /// <summary>
    /// Hash algorithm of the ticket's session.
    /// </summary>
    public HashingAlgorithmId Algorithm
    {
        get { return Session.Identity.HashAlgorithm; }
    }

    /// <summary>
    /// The cipher state.
    /// </summary>
    public CipherState Ticket
    {
        get { return mTicket; }
        private set { mTicket = value; }
    }

    /// <summary>
    /// Releases the keys of the cipher state.
    /// </summary>
    public void Close()
    {
        // Releasing the keys also disposes them; the cipher state cannot be used for them
        // afterwards.
        Ticket.Unwrap().Dispose();
    }

    public override string ToString()
    {
        string format = StringLookup.GetString(60826);
        object[] args = new object[2];
        args[0] = Algorithm;
        args[1] = Session;
        return StringUtilities.Format(format, args);
    }
}
