using System;

/// <summary>
/// Describes the parameters a resumption ticket is issued with.
/// </summary>
internal class TicketSettings
{
    /// <summary>
    /// Only the constructor assigns these fields, so a settings object keeps the values it was
    /// issued with.
    /// </summary>
    private uint mLifetime;
    private uint mAgeAdd;
    private Segment<byte> mNonce;
    private Segment<byte> mSecret;

    /// <summary>
    /// Creates new ticket settings including the <see cref="Secret"/>.
    /// </summary>
    /// <param name="lifetime">Ticket lifetime in seconds.</param>
    /// <param name="ageAdd">Value added to the ticket age.</param>
    /// <param name="nonce">Ticket nonce.</param>
    /// <param name="secret">Ticket secret.</param>
    /// <exception cref="ArgumentException"><paramref name="secret"/> is not set.</exception>
    public TicketSettings(uint lifetime, uint ageAdd, Segment<byte> nonce, Segment<byte> secret)
    {
        // Only the secret is required: the nonce may stay unset, but SessionTicket builds its
        // identifier from the secret bytes.
        if (secret.IsNull)
        {
            throw new ArgumentException(StringLookup.GetString(60554));
        }
        // Values are kept as given; the lifetime is capped at seven days later, by SessionTicket.
        Lifetime = lifetime;
        AgeAdd = ageAdd;
        Nonce = nonce;
        Secret = secret;
    }

    /// <summary>
    /// The lifetime of the ticket in seconds.
    /// </summary>
    public uint Lifetime
    {
        get { return mLifetime; }
        private set { mLifetime = value; }
    }

    /// <summary>
    /// Value added to the ticket age.
    /// </summary>
    public uint AgeAdd
    {
        get { return mAgeAdd; }
        private set { mAgeAdd = value; }
    }

    /// <summary>
    /// Nonce of the ticket.
    /// </summary>
    public Segment<byte> Nonce
    {
        get { return mNonce; }
        private set { mNonce = value; }
    }

    /// <summary>
    /// Secret of the ticket.
    /// </summary>
    public Segment<byte> Secret
    {
        get { return mSecret; }
        private set { mSecret = value; }
    }
}
