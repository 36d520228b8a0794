/// <summary>
/// Immutable three-part value made of an identifier segment, an AlertLevel category and a payload
/// segment, compared and hashed field by field.
/// </summary>
internal struct CacheKey : System.IEquatable<CacheKey>
{
    #region Fields
    [FieldOnly] private readonly Segment<byte> identifier;
    [FieldOnly] private readonly AlertLevel category;
    [FieldOnly] private readonly Segment<byte> payload;
    #endregion

    #region Constructor
    /// <summary>
    /// Unlike CacheDescriptor, no argument is checked here, so a null or default segment is stored
    /// as given.
    /// </summary>
    public CacheKey(Segment<byte> identifier, AlertLevel category, Segment<byte> payload) { this = default(CacheKey); this.identifier = identifier; this.category = category; this.payload = payload; }
    #endregion

    #region Properties
    public Segment<byte> Identifier => identifier;
    public AlertLevel Category => category;
    public Segment<byte> Payload => payload;
    #endregion

    #region Comparisons + IEquatable<Key>
    /// <summary>
    /// Category is compared by value, while both segments rely on Segment&lt;byte&gt;.Equals.
    /// </summary>
    public bool Equals(CacheKey other) { return Identifier.Equals(other.Identifier) && Category == other.Category && Payload.Equals(other.Payload); }
    public override bool Equals(object obj) { return !object.ReferenceEquals(null, obj) && obj is CacheKey && Equals((CacheKey)obj); }
    public override int GetHashCode()
    {
        unchecked
        {
            // Uses the same multiply-by-397 and XOR mixing as CacheDescriptor, seeded here by the
            // identifier's hash, so field order affects the result.
            int hash = Identifier.GetHashCode();
            hash = (hash * 397) ^ (byte)Category;
            hash = (hash * 397) ^ Payload.GetHashCode();
            return hash;
        }
    }
    #endregion
}
