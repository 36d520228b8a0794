using System;

/// <summary>
/// Wraps a non-empty server host name.
/// </summary>
internal struct HostName : IEquatable<HostName>
{
    /// <summary>
    /// The default struct has IsSet false and a null Value; the constructor is the only way to set
    /// both.
    /// </summary>
    private bool mIsSet;
    private string mValue;

    /// <summary>
    /// Creates a host name.
    /// </summary>
    /// <param name="value">Host name.</param>
    /// <exception cref="ArgumentException"><paramref name="value"/> is null or empty.</exception>
    public HostName(string value)
        : this()
    {
        // Rejecting null and empty here is what lets IsSet imply a non-empty Value.
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException(StringLookup.GetString(58621));
        }
        Value = value;
        IsSet = true;
    }

    /// <summary>
    /// Indicates whether the host name has been set.
    /// </summary>
    public bool IsSet
    {
        get { return mIsSet; }
        private set { mIsSet = value; }
    }

    /// <summary>
    /// Host name.
    /// </summary>
    public string Value
    {
        get { return mValue; }
        private set { mValue = value; }
    }

    /// <summary>
    /// Length of the host name.
    /// </summary>
    public int Length
    {
        // Throws NullReferenceException on a default instance, since Value is null then.
        get { return Value.Length; }
    }

    public static implicit operator string(HostName serverName)
    {
        if (!serverName.IsSet)
        {
            throw new ArgumentException(StringLookup.GetString(20150));
        }
        return serverName.Value;
    }

    /// <summary>
    /// An empty or null string throws ArgumentException here, so this conversion is never silent.
    /// </summary>
    public static implicit operator HostName(string serverName)
    {
        return new HostName(serverName);
    }

    public bool Equals(HostName other)
    {
        // Comparison is ordinal and case-sensitive, so names differing only in case are not equal.
        return IsSet == other.IsSet && string.Equals(Value, other.Value);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (obj is HostName)
        {
            return Equals((HostName)obj);
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Mixes the same two fields Equals compares, keeping equal values on equal hashes.
        return IsSet.GetHashCode() * 397 ^ (Value != null ? Value.GetHashCode() : 0);
    }

    public override string ToString()
    {
        // Returns null for a default instance.
        return Value;
    }
}
