/// <summary>
/// Immutable value pairing an AlertLevel, a NamedGroup and a byte segment, with equality and
/// hashing over all three fields, so equal descriptors hash alike.
/// </summary>
internal struct CacheDescriptor : System.IEquatable<CacheDescriptor>
{
    #region Fields
    [FieldOnly] private readonly AlertLevel kind;
    [FieldOnly] private readonly NamedGroup owner;
    [FieldOnly] private readonly Segment<byte> data;
    #endregion

    #region Constructor
    public CacheDescriptor(AlertLevel kind, Segment<byte> data, NamedGroup owner)
    { this = default(CacheDescriptor); if (data.IsNull) { throw new System.ArgumentNullException(StringLookup.GetString(56742)); } TlsValues.ValidateContentType(kind); this.kind = kind; this.data = data; this.owner = owner; }
    #endregion

    #region Properties
    public AlertLevel Kind => kind;
    public NamedGroup Owner => owner;
    /// <summary>
    /// Code is the segment's length narrowed to ushort.
    /// </summary>
    public ushort Code => (ushort)Data.Count;
    public Segment<byte> Data => data;
    #endregion

    #region Comparisons + IEquatable<Key>
    public bool Equals(CacheDescriptor other) { return Kind == other.Kind && Owner == other.Owner && Data.Equals(other.Data); }
    public override bool Equals(object obj) { return !object.ReferenceEquals(null, obj) && obj is CacheDescriptor && Equals((CacheDescriptor)obj); }
    public override int GetHashCode()
    {
        unchecked
        {
            // Kind seeds the hash, then each further field is mixed in by multiplying by 397 and
            // XORing; unchecked lets the multiply wrap instead of throwing.
            int hash = (byte)Kind;
            hash = (hash * 397) ^ (ushort)Owner;
            hash = (hash * 397) ^ Data.GetHashCode();
            return hash;
        }
    }
    #endregion
}
