namespace Rebex.Security.Cryptography.Pkcs {
    /// <summary>
    /// Holds cryptographic attributes as an ASN.1 SET and adds lookup and removal by dotted OID
    /// string. Decoding appends one empty attribute for each element. The string indexer and Remove
    /// compare each attribute's Oid.Value with the given string.
    /// </summary>
    internal class CryptographicAttributeCollection : Asn1Collection<CryptographicAttributeNode>, Rebex.Security.Cryptography.Asn1.IAsn1Node {
        internal CryptographicAttributeCollection() : base(Rebex.Security.Cryptography.Asn1.Asn1Type.Set) {
        }
        Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            CryptographicAttributeNode attribute = new CryptographicAttributeNode();
            InnerList.Add(attribute);
            return attribute;
        }
        public new CryptographicAttributeNode this[int index] {
            get {
                return base[index];
            }
            set {
                base[index] = value;
            }
        }
        /// <summary>
        /// Returns the first attribute whose OID matches, or null when none does; a null oid throws
        /// instead.
        /// </summary>
        public CryptographicAttributeNode this[string oid] {
            get {
                if (oid == null) {
                    throw new System.ArgumentNullException(StringLookup.GetString(95754));
                }
                using (System.Collections.Generic.IEnumerator<CryptographicAttributeNode> enumerator = GetItemEnumerator()) {
                    while (enumerator.MoveNext()) {
                        CryptographicAttributeNode attribute = enumerator.Current;
                        if (attribute.Oid.Value == oid) {
                            return attribute;
                        }
                    }
                }
                return null;
            }
        }
        internal void Remove(string oid) {
            if (oid == null) {
                throw new System.ArgumentNullException(StringLookup.GetString(95754));
            }
            // Removes every match, not just the first. Stepping i back after RemoveAt rechecks the
            // item that moved into the freed slot: with [A, B, B] and oid B, index 1 is removed, i
            // comes back to 1, and the second B is removed too.
            for (int i = 0; i < Count; i++) {
                if (this[i].Oid.Value == oid) {
                    RemoveAt(i);
                    i--;
                }
            }
        }
    }
}
