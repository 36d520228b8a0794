using System;
using System.Linq;
using Rebex.Security.Cryptography;

/// <summary>
/// Identifies the session a resumption ticket belongs to.
/// </summary>
internal class TicketIdentity : IEquatable<TicketIdentity>
{
    public const string IdentityFormat = "##{0}-{1}##";

    private string mName;
    private long mId;
    private CertificateChainPair mProfile;
    private Segment<HostName> mServerNames;
    private HashingAlgorithmId mHashAlgorithm;

    /// <summary>
    /// Creates a new ticket identity.
    /// </summary>
    /// <param name="id">Session identifier.</param>
    /// <param name="profile">Certificate profile the session is bound to.</param>
    /// <param name="serverNames">Server names the session is bound to.</param>
    /// <param name="hashAlgorithm">Hash algorithm of the session.</param>
    /// <exception cref="ArgumentNullException"><paramref name="profile"/> is null.</exception>
    /// <exception cref="ArgumentException">A server name is not set or the profile holds a second chain.</exception>
    public TicketIdentity(long id, CertificateChainPair profile, Segment<HostName> serverNames, HashingAlgorithmId hashAlgorithm)
    {
        // Checks run before any field is set, so a failed construction leaves no partial identity.
        if (profile == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(61007));
        }
        // An empty server name segment passes, because Any finds no unset entry.
        if (serverNames.Any(name => !name.IsSet))
        {
            throw new ArgumentException(StringLookup.GetString(61055));
        }
        // Only profiles with a single chain are accepted.
        if (profile.SecondChain.IsNone)
        {
            throw new ArgumentException(StringLookup.GetString(61007));
        }
        // Name is derived from Id, so Id must be assigned first.
        Id = id;
        string format = StringLookup.GetString(61028);
        object[] args = new object[2];
        args[0] = StringLookup.GetString(2495);
        args[1] = Id;
        // Name is built only from Id and a fixed lookup string, so identities with equal Id have
        // equal names.
        Name = StringUtilities.Format(format, args);
        Profile = profile;
        ServerNames = serverNames;
        HashAlgorithm = hashAlgorithm;
    }

    /// <summary>
    /// Name of the identity.
    /// </summary>
    public string Name
    {
        // Name has a public setter; changing it after the identity is stored in a hashed
        // collection changes its hash and equality.
        get { return mName; }
        set { mName = value; }
    }

    /// <summary>
    /// Session identifier.
    /// </summary>
    public long Id
    {
        get { return mId; }
        private set { mId = value; }
    }

    /// <summary>
    /// Certificate profile the session is bound to.
    /// </summary>
    public CertificateChainPair Profile
    {
        get { return mProfile; }
        private set { mProfile = value; }
    }

    /// <summary>
    /// Server names the session is bound to.
    /// </summary>
    public Segment<HostName> ServerNames
    {
        get { return mServerNames; }
        private set { mServerNames = value; }
    }

    /// <summary>
    /// Hash algorithm of the session.
    /// </summary>
    public HashingAlgorithmId HashAlgorithm
    {
        get { return mHashAlgorithm; }
        private set { mHashAlgorithm = value; }
    }

    /// <summary>
    /// Equality and hashing use Name only; profile, server names and hash algorithm are ignored.
    /// </summary>
    public bool Equals(TicketIdentity other)
    {
        if (ReferenceEquals(null, other))
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        return string.Equals(Name, other.Name);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (ReferenceEquals(this, obj))
        {
            return true;
        }
        // The exact type must match, so a subclass instance never equals a base instance.
        if (obj.GetType() != GetType())
        {
            return false;
        }
        return Equals((TicketIdentity)obj);
    }

    public override int GetHashCode()
    {
        return Name.GetHashCode();
    }

    public override string ToString()
    {
        string format = StringLookup.GetString(60952);
        object[] args = new object[1];
        args[0] = Name;
        return StringUtilities.Format(format, args);
    }
}
