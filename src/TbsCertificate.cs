/// <summary>
/// Holds the to-be-signed body of a certificate as an ASN.1 SEQUENCE: an optional version, the
/// serial number, signature algorithm, issuer, validity, subject and public key, and optional
/// extensions. The full constructor fills every field for encoding, with version 2. The empty
/// constructor leaves the fields null so AddChild can create them during decoding and Close2 can
/// require the mandatory ones. Accept writes the fields in that fixed order and adds the version
/// and extensions only when they are present.
/// </summary>
internal class TbsCertificate : Rebex.Security.Cryptography.Asn1.IAsn1Node {
    private IntegerValue _version;
    private IntegerValue _serialNumber;
    private Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier _signature;
    private SubjectNameNode _issuer;
    private CertificateValidity _validity;
    private SubjectNameNode _subject;
    private Rebex.Security.Cryptography.Pkcs.PublicKeyInfo _publicKey;
    /// <summary>
    /// Created up front and never null, so both the builder and the tagged extensions child add to
    /// the same collection.
    /// </summary>
    private Rebex.Security.Certificates.CertificateExtensionCollection _extensions = new Rebex.Security.Certificates.CertificateExtensionCollection();
    internal TbsCertificate(Rebex.Security.Certificates.DistinguishedName issuer, byte[] serialNumber, Rebex.Security.Certificates.DistinguishedName subject, Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey, Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier signature, CertificateValidity validity) {
        // Always writes an explicit version of 2, which GetVersion then reports.
        _version = new IntegerValue(2);
        _serialNumber = new IntegerValue(serialNumber, false);
        _signature = signature;
        _issuer = new SubjectNameNode(issuer);
        _validity = validity;
        _subject = new SubjectNameNode(subject);
        _publicKey = publicKey;
    }
    internal TbsCertificate() {
    }
    public byte[] SerialNumber {
        get {
            return _serialNumber.Content;
        }
    }
    public Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier Signature {
        get {
            return _signature;
        }
    }
    public Rebex.Security.Certificates.DistinguishedName Issuer {
        get {
            return _issuer.SubjectName;
        }
    }
    public Rebex.Security.Certificates.DistinguishedName Subject {
        get {
            return _subject.SubjectName;
        }
    }
    public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo PublicKey {
        get {
            return _publicKey;
        }
    }
    public CertificateValidity Validity {
        get {
            return _validity;
        }
    }
    public Rebex.Security.Certificates.CertificateExtensionCollection Extensions {
        get {
            return _extensions;
        }
    }
    /// <summary>
    /// A decoded body without the optional version element has _version null and reports 0.
    /// </summary>
    public int GetVersion() {
        if (_version != null) {
            return _version.ToInt32();
        }
        return 0;
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
    }
    Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        // Indexes 0 to 5 select the mandatory fields in encoding order. The values 65536 and 65539
        // go with the tagged version and extensions, each wrapped in a TaggedNode with the same
        // tags 0 and 3 that Accept writes.
        switch (index) {
        case 0:
            _serialNumber = new IntegerValue();
            return _serialNumber;
        case 1:
            _signature = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
            return _signature;
        case 2:
            _issuer = new SubjectNameNode();
            return _issuer;
        case 3:
            _validity = new CertificateValidity();
            return _validity;
        case 4:
            _subject = new SubjectNameNode();
            return _subject;
        case 5:
            _publicKey = new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo();
            return _publicKey;
        case 65536:
            _version = new IntegerValue();
            // The version node is stored in _version first, so decoding through the wrapper fills
            // that field.
            return new TaggedNode(_version, 0);
        case 65539:
            // Extensions are decoded straight into the existing collection instead of a new one.
            return new TaggedNode(_extensions, 3);
        default:
            return null;
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] buffer, int offset, int count) {
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2() {
        // Version and extensions are optional; the six other fields must all have been decoded.
        if (_serialNumber == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67207));
        }
        if (_signature == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67278));
        }
        if (_issuer == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67423));
        }
        if (_validity == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67444));
        }
        if (_subject == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67345));
        }
        if (_publicKey == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67375));
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer) {
        System.Collections.ArrayList items = new System.Collections.ArrayList();
        // The version is written only when it is set, and extensions only when the collection is
        // non-empty, so a decoded body without them re-encodes without them too.
        if (_version != null) {
            items.Add(new TaggedNode(_version, 0));
        }
        items.Add(_serialNumber);
        items.Add(_signature);
        items.Add(_issuer);
        items.Add(_validity);
        items.Add(_subject);
        items.Add(_publicKey);
        if (_extensions.Count > 0) {
            items.Add(new TaggedNode(_extensions, 3));
        }
        writer.WriteConstructed(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, items);
    }
}
