/// <summary>
/// Holds object identifiers as an ASN.1 SEQUENCE, adds one empty Asn1Oid for each decoded element,
/// and exposes entries as ObjectIdentifier values.
/// </summary>
internal class AttributeTypeCollection : Asn1Collection<Asn1Oid>, Rebex.Security.Cryptography.Asn1.IAsn1Node {
    internal AttributeTypeCollection() : base(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence) {
    }
    Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        Asn1Oid oid = new Asn1Oid();
        InnerList.Add(oid);
        return oid;
    }
    /// <summary>
    /// Hides the base indexer under the metadata name OidItem and converts between ObjectIdentifier
    /// and the stored Asn1Oid.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("OidItem")]
    public new Rebex.Security.Cryptography.ObjectIdentifier this[int index] {
        get {
            return base[index].Oid;
        }
        set {
            // A null value is rejected; otherwise the slot gets a new Asn1Oid that wraps the
            // value.
            if (value == null) {
                throw new System.ArgumentNullException(StringLookup.GetString(26928));
            }
            base[index] = new Asn1Oid(value);
        }
    }
}
