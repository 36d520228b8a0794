    /// <summary>
    /// Holds algorithm identifiers as an ASN.1 SET and grows by one entry for each element read
    /// during decoding.
    /// </summary>
    internal class AlgorithmIdentifierSet : Asn1Collection<Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier>, Rebex.Security.Cryptography.Asn1.IAsn1Node {
        public AlgorithmIdentifierSet() : base(Rebex.Security.Cryptography.Asn1.Asn1Type.Set) {
        }
        /// <summary>
        /// Each child, whatever its tag or index, is appended as an empty identifier that the
        /// decoder then fills.
        /// </summary>
        Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier algorithm = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
            InnerList.Add(algorithm);
            return algorithm;
        }
    }
