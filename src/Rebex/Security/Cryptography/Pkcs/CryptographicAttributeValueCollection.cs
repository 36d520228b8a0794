namespace Rebex.Security.Cryptography.Pkcs {
    /// <summary>
    /// Stores the values of one attribute as an ASN.1 SET of ContentNode items and exposes them as
    /// byte arrays. The typed list is the same object that is given to the base class, so anything
    /// added through it is also seen through InnerList.
    /// </summary>
    internal class CryptographicAttributeValueCollection : Asn1CollectionBase, Rebex.Security.Cryptography.Asn1.IAsn1Node {
        private readonly System.Collections.Generic.List<ContentNode> _list;
        internal CryptographicAttributeValueCollection() : base(Rebex.Security.Cryptography.Asn1.Asn1Type.Set, new System.Collections.Generic.List<ContentNode>()) {
            _list = (System.Collections.Generic.List<ContentNode>)InnerList;
        }
        Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            ContentNode value = new ContentNode();
            _list.Add(value);
            return value;
        }
        internal void AddValue(ContentNode value) {
            _list.Add(value);
        }
        public byte[] this[int index] {
            get {
                return _list[index].Data;
            }
        }
        /// <summary>
        /// Copies each value's bytes into array starting at index. It first checks that array is
        /// non-null, that index is non-negative and that the values fit: with a length-3 array,
        /// index 1 and three values, 1 + 3 &gt; 3 throws ArgumentException.
        /// </summary>
        public void CopyTo(byte[][] array, int index) {
            if (array == null) {
                throw new System.ArgumentNullException(StringLookup.GetString(67024));
            }
            if (index < 0) {
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35960), index, StringLookup.GetString(67018));
            }
            if (index + _list.Count > array.Length) {
                throw new System.ArgumentException(StringLookup.GetString(67067), StringLookup.GetString(35960));
            }
            for (int i = 0; i < _list.Count; i++) {
                array[index] = _list[i].Data;
                index++;
            }
        }
    }
}
