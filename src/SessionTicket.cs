using System;

/// <summary>
/// A resumption ticket with its key material, issue time and expiration.
/// </summary>
internal class SessionTicket
{
    public const long UInt32Modulus = 4294967296L;
    public const int MaxLifetimeDays = 7;

    [FieldOnly]
    private KeyMaterial mMaterial;
    private readonly Func<DateTime> mTimestampProvider;
    [FieldOnly]
    private DateTime mIssuedAt;
    [FieldOnly]
    private DateTime mExpiresAt;
    private readonly AtomicFlag mUsed;
    private string mIdentifier;
    private TicketSettings mSettings;
    private TicketIdentity mIdentity;

    /// <summary>
    /// Initializes the ticket.
    /// </summary>
    /// <param name="settings">Ticket settings.</param>
    /// <param name="identity">Identity of the session.</param>
    /// <param name="material">Key material of the ticket.</param>
    /// <param name="timestampProvider">Provider of the current time.</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"><paramref name="material"/> is not initialized.</exception>
    public SessionTicket(TicketSettings settings, TicketIdentity identity, KeyMaterial material, Func<DateTime> timestampProvider)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60584));
        }
        if (identity == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60759));
        }
        if (timestampProvider == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(60736));
        }
        if (!material.IsInitialized)
        {
            throw new ArgumentException(StringLookup.GetString(58281));
        }

        // The identifier joins the identity name with the Base64 secret, so tickets of one session
        // differ by their secrets.
        Identifier = identity.Name + Convert.ToBase64String(settings.Secret.ToArray());
        Settings = settings;
        mMaterial = material;
        mTimestampProvider = timestampProvider;
        Identity = identity;

        // The clock is read once, and both limits are measured from that single instant.
        IssuedAt = timestampProvider();
        DateTime byLifetime = IssuedAt.AddSeconds(settings.Lifetime);
        DateTime byLimit = IssuedAt.AddDays(MaxLifetimeDays);
        // Expiry is the earlier of the lifetime and seven days; a lifetime of 0 expires the ticket
        // at issue.
        ExpiresAt = byLifetime < byLimit ? byLifetime : byLimit;
        // The flag starts unset, so each ticket can be consumed once.
        mUsed = new AtomicFlag();
    }

    /// <summary>
    /// Identifier of the ticket.
    /// </summary>
    public string Identifier
    {
        get { return mIdentifier; }
        private set { mIdentifier = value; }
    }

    /// <summary>
    /// Settings the ticket was issued with.
    /// </summary>
    public TicketSettings Settings
    {
        get { return mSettings; }
        private set { mSettings = value; }
    }

    /// <summary>
    /// Identity of the session.
    /// </summary>
    public TicketIdentity Identity
    {
        get { return mIdentity; }
        private set { mIdentity = value; }
    }

    /// <summary>
    /// Certificate profile of the session.
    /// </summary>
    public CertificateChainPair Descriptor
    {
        get { return Identity.Profile; }
    }

    /// <summary>
    /// Key material of the ticket.
    /// </summary>
    public KeyMaterial Material
    {
        get { return mMaterial; }
    }

    /// <summary>
    /// Time the ticket was issued.
    /// </summary>
    public DateTime IssuedAt
    {
        get { return mIssuedAt; }
        private set { mIssuedAt = value; }
    }

    /// <summary>
    /// Time the ticket expires.
    /// </summary>
    public DateTime ExpiresAt
    {
        get { return mExpiresAt; }
        private set { mExpiresAt = value; }
    }

    /// <summary>
    /// Age of the ticket.
    /// </summary>
    public TimeSpan Age
    {
        // Re-reads the clock on every call; negative if the clock moves back past IssuedAt.
        get { return mTimestampProvider() - mIssuedAt; }
    }

    /// <summary>
    /// Age of the ticket in milliseconds plus <see cref="TicketSettings.AgeAdd"/>, modulo 2^32.
    /// </summary>
    public uint ObfuscatedTicketAge
    {
        // Example: age 1500 ms and AgeAdd 4294967000 give 4294968500 mod 2^32 = 1204.
        get { return (uint)(((ulong)Age.TotalMilliseconds + Settings.AgeAdd) % UInt32Modulus); }
    }

    /// <summary>
    /// Indicates whether the ticket has not expired yet.
    /// </summary>
    public bool IsValid
    {
        // Strictly later, so a ticket expires at exactly ExpiresAt.
        get { return mExpiresAt > mTimestampProvider(); }
    }

    /// <summary>
    /// Indicates whether the ticket has expired.
    /// </summary>
    public bool IsExpired
    {
        get { return !IsValid; }
    }

    /// <summary>
    /// Indicates whether the ticket has been consumed.
    /// </summary>
    public bool IsUsed
    {
        get { return mUsed.IsSet; }
    }

    /// <summary>
    /// Marks the ticket as consumed.
    /// </summary>
    /// <returns><see langword="true"/> if the ticket was not consumed before.</returns>
    public bool Consume()
    {
        // TrySet returns true only for the first caller, so concurrent consumers cannot both use
        // one ticket.
        return mUsed.TrySet();
    }

    public override string ToString()
    {
        string format = StringLookup.GetString(60774);
        object[] args = new object[3];
        args[0] = Identifier;
        args[1] = IssuedAt;
        args[2] = ExpiresAt;
        return StringUtilities.Format(format, args);
    }
}
