using System;

/// <summary>
/// Holds the key material of a resumption ticket.
/// </summary>
internal struct KeyMaterial
{
    /// <summary>
    /// A default instance leaves IsInitialized false and Key unset, so the conversions below refuse
    /// it.
    /// </summary>
    [FieldOnly]
    private Segment<byte> mKey;
    [FieldOnly]
    private bool mIsInitialized;

    /// <summary>
    /// Initializes the key material.
    /// </summary>
    /// <param name="key">Key bytes.</param>
    /// <exception cref="ArgumentException"><paramref name="key"/> is not set.</exception>
    public KeyMaterial(Segment<byte> key)
        : this()
    {
        // Checking before assignment means a constructed instance always carries a set key.
        if (key.IsNull)
        {
            throw new ArgumentException(StringLookup.GetString(60547));
        }
        Key = key;
        IsInitialized = true;
    }

    /// <summary>
    /// Indicates whether the key material has been set.
    /// </summary>
    public bool IsInitialized
    {
        get { return mIsInitialized; }
        set { mIsInitialized = value; }
    }

    /// <summary>
    /// Key bytes.
    /// </summary>
    public Segment<byte> Key
    {
        get { return mKey; }
        private set { mKey = value; }
    }

    /// <summary>
    /// Both conversions throw for a default instance rather than wrapping an unset key.
    /// </summary>
    public static implicit operator Secret(KeyMaterial psk)
    {
        if (!psk.IsInitialized)
        {
            ExceptionHelpers.ThrowInvalidType<KeyMaterial>();
        }
        return new Secret(psk.Key);
    }

    public static implicit operator InputKeyMaterial(KeyMaterial psk)
    {
        if (!psk.IsInitialized)
        {
            ExceptionHelpers.ThrowInvalidType<KeyMaterial>();
        }
        return new InputKeyMaterial(psk.Key);
    }
}
