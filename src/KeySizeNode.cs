    /// <summary>
    /// Encodes a key size together with key bytes as a two-item ASN.1 SEQUENCE of an INTEGER and an
    /// OCTET STRING. The key size is not stored directly: the constructor maps it to a fixed code,
    /// and KeySize maps the code back. The empty constructor prepares both child nodes, so decoding
    /// fills them in place.
    /// </summary>
    internal class KeySizeNode : Rebex.Security.Cryptography.Asn1.IAsn1Node {
        private readonly IntegerValue _encodedKeySize;
        private readonly OctetStringValue _keyData;
        public KeySizeNode() {
            _encodedKeySize = new IntegerValue();
            _keyData = new OctetStringValue();
        }
        public KeySizeNode(int keySize, byte[] keyData) {
            int encodedKeySize;
            // Only 40, 64 and 128 are accepted. For example, 64 is stored as 120, and KeySize
            // turns 120 back into 64. Any other size throws.
            switch (keySize) {
            case 40:
                encodedKeySize = 160;
                break;
            case 64:
                encodedKeySize = 120;
                break;
            case 128:
                encodedKeySize = 58;
                break;
            default:
                throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(66868));
            }
            _encodedKeySize = new IntegerValue(encodedKeySize);
            _keyData = new OctetStringValue(keyData, true);
        }
        public int KeySize {
            get {
                int encodedKeySize = _encodedKeySize.ToInt32();
                // A decoded code outside the three known values throws, so KeySize fails on
                // unknown input instead of guessing.
                switch (encodedKeySize) {
                case 58:
                    return 128;
                case 120:
                    return 64;
                case 160:
                    return 40;
                default:
                    throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(66868));
                }
            }
        }
        public byte[] KeyData {
            get {
                return _keyData.Content;
            }
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
        }
        Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
            // Returns the existing nodes instead of new ones, which is why both fields are
            // readonly and built in every constructor.
            switch (index) {
            case 0:
                return _encodedKeySize;
            case 1:
                return _keyData;
            default:
                return null;
            }
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] buffer, int offset, int count) {
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2() {
        }
        void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer) {
            // The sequence is written between EnterDepth and ExitDepth, while the other nodes here
            // call WriteSequenceItems directly.
            writer.EnterDepth();
            Rebex.Security.Cryptography.Asn1.IAsn1Node[] items = new Rebex.Security.Cryptography.Asn1.IAsn1Node[2];
            items[0] = _encodedKeySize;
            items[1] = _keyData;
            writer.WriteSequenceItems(items);
            writer.ExitDepth();
        }
    }
