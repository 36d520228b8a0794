namespace Rebex.Security.Cryptography.Pkcs {
    /// <summary>
    /// Models one attribute as an ASN.1 SEQUENCE of an OID and a SET of values, with each value
    /// kept as an encoded ContentNode. The public constructors take values as encoded byte arrays
    /// and parse each one into a node. The internal empty constructor serves decoding, where
    /// AddChild fills the OID and appends values into the existing set. Close2 then requires the
    /// OID to be present, while an empty value set is allowed.
    /// </summary>
    internal class CryptographicAttributeNode : Rebex.Security.Cryptography.Asn1.IAsn1Node {
        private Asn1Oid _attrType;
        private readonly CryptographicAttributeValueCollection _attrValues = new CryptographicAttributeValueCollection();
        internal CryptographicAttributeNode() {
        }
        public CryptographicAttributeNode(ObjectIdentifier oid, System.Collections.ICollection values) : this(oid, ToByteArrays(values)) {
        }
        /// <summary>
        /// Checks that every element is a byte array before any copying happens, so a wrong element
        /// raises ArgumentException; an empty collection yields an attribute with no values.
        /// </summary>
        private static byte[][] ToByteArrays(System.Collections.ICollection values) {
            byte[][] result = new byte[values.Count][];
            foreach (object value in values) {
                if (!(value is byte[])) {
                    throw new System.ArgumentException(StringLookup.GetString(66972), StringLookup.GetString(67165));
                }
            }
            values.CopyTo(result, 0);
            return result;
        }
        public CryptographicAttributeNode(ObjectIdentifier oid, params byte[][] values) {
            if (oid == null) {
                throw new System.ArgumentNullException(StringLookup.GetString(95754));
            }
            if (values == null) {
                throw new System.ArgumentNullException(StringLookup.GetString(67165));
            }
            // Each array is parsed by Asn1DecodingStream into its own ContentNode, and the values
            // keep the order they were given in.
            _attrType = new Asn1Oid(oid);
            for (int i = 0; i < values.Length; i++) {
                ContentNode value = new ContentNode();
                Asn1DecodingStream.Decode(value, values[i]);
                _attrValues.AddValue(value);
            }
        }
        public ObjectIdentifier Oid {
            get {
                if (_attrType == null) {
                    return null;
                }
                return _attrType.Oid;
            }
        }
        public CryptographicAttributeValueCollection Values {
            get {
                return _attrValues;
            }
        }
        /// <summary>
        /// Gives the first value's bytes, or a new empty array when the attribute has no values;
        /// any later values are ignored.
        /// </summary>
        internal byte[] Raw {
            get {
                if (_attrValues.Count == 0) {
                    return new byte[0];
                }
                return _attrValues[0];
            }
        }
        /// <summary>
        /// The clone shares the same Asn1Oid node but gets its own value collection, with each
        /// value rewrapped in a new ContentNode built from the bytes the indexer returns.
        /// </summary>
        internal CryptographicAttributeNode Clone() {
            CryptographicAttributeNode clone = new CryptographicAttributeNode();
            clone._attrType = _attrType;
            for (int i = 0; i < _attrValues.Count; i++) {
                byte[] value = _attrValues[i];
                clone._attrValues.AddValue(new ContentNode(value));
            }
            return clone;
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
        }
        Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            // Index 1 hands back the collection created with the object, so decoded values land in
            // _attrValues; any extra element gets null.
            switch (index) {
            case 0:
                _attrType = new Asn1Oid();
                return _attrType;
            case 1:
                return _attrValues;
            default:
                return null;
            }
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] buffer, int offset, int count) {
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2() {
            if (_attrType == null) {
                throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67158));
            }
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer) {
            Rebex.Security.Cryptography.Asn1.IAsn1Node[] items = new Rebex.Security.Cryptography.Asn1.IAsn1Node[2];
            items[0] = _attrType;
            items[1] = _attrValues;
            writer.WriteSequenceItems(items);
        }
    }
}
