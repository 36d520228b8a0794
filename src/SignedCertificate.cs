/// <summary>
/// Represents a signed certificate as an ASN.1 SEQUENCE of the to-be-signed bytes, the signature
/// algorithm and the signature bit string. Building one assembles a TbsCertificate, DER-encodes it,
/// signs those bytes through an IKeyEncoder and keeps the encoded bytes. Decoding from bytes fills
/// the three parts through AddChild, and Close2 then parses the kept bytes into a TbsCertificate.
/// Hashing and signature checks use the kept bytes, while the descriptive properties read the
/// parsed TbsCertificate, so it must be set by building or decoding before they are used.
/// </summary>
internal class SignedCertificate : Rebex.Security.Cryptography.Asn1.IAsn1Node {
    /// <summary>
    /// Holds the exact encoded bytes of the to-be-signed part; Accept writes these and not
    /// _tbsCertificate, so the output matches what was signed or received.
    /// </summary>
    private ContentNode _tbsData;
    private Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier _signatureAlgorithm;
    private BitStringNode _signatureValue;
    private TbsCertificate _tbsCertificate;
    internal SignedCertificate(IKeyEncoder signer, Rebex.Security.Certificates.DistinguishedName issuer, byte[] serialNumber, Rebex.Security.Certificates.DistinguishedName subject, Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey, Rebex.Security.Certificates.CertificateExtensionCollection extensions, System.DateTime notBefore, System.DateTime notAfter) {
        // The signer's algorithm goes into the TBS part before encoding, so the identifier inside
        // the signed bytes equals the outer one that Accept writes, and Close2 checks that
        // equality on decode.
        _signatureAlgorithm = signer.SignatureAlgorithm;
        _tbsCertificate = new TbsCertificate(issuer, serialNumber, subject, publicKey, _signatureAlgorithm, new CertificateValidity(notBefore, notAfter));
        byte[] tbsData, signature;
        // Extensions are copied in before EncodeTbs runs; once the bytes are encoded and signed,
        // later edits through Extensions change neither _tbsData nor the signature.
        using (System.Collections.Generic.IEnumerator<Rebex.Security.Certificates.CertificateExtension> enumerator = extensions.GetItemEnumerator()) {
            while (enumerator.MoveNext()) {
                Rebex.Security.Certificates.CertificateExtension extension = enumerator.Current;
                _tbsCertificate.Extensions.Add(extension);
            }
        }
        tbsData = EncodeTbs();
        signature = signer.Sign(tbsData);
        _tbsData = new ContentNode(tbsData);
        _signatureValue = new BitStringNode(signature, 0);
    }
    /// <summary>
    /// Writes the TBS node through a DerWriter into memory and returns the bytes; the stream is
    /// read only after the writer has released it.
    /// </summary>
    internal byte[] EncodeTbs() {
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
            DerWriter writer = new DerWriter(stream);
            writer.EnterDepth();
            writer.WriteNode(_tbsCertificate);
            writer.ExitDepth();
            writer.ReleaseStream();
            return stream.ToArray();
        }
    }
    internal SignedCertificate() {
    }
    /// <summary>
    /// Parses data into this node; _tbsCertificate is set only once Close2 has run.
    /// </summary>
    public SignedCertificate(byte[] data) {
        Asn1DecodingStream.Decode(this, data);
    }
    public byte[] SerialNumber {
        get {
            return _tbsCertificate.SerialNumber;
        }
    }
    public Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier SignatureAlgorithm {
        get {
            return _signatureAlgorithm;
        }
    }
    public Rebex.Security.Certificates.DistinguishedName Issuer {
        get {
            return _tbsCertificate.Issuer;
        }
    }
    public Rebex.Security.Certificates.DistinguishedName Subject {
        get {
            return _tbsCertificate.Subject;
        }
    }
    public Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier PublicKeyAlgorithm {
        get {
            return _tbsCertificate.PublicKey.KeyAlgorithm;
        }
    }
    public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo PublicKeyInfo {
        get {
            return _tbsCertificate.PublicKey;
        }
    }
    public byte[] GetPublicKey() {
        return _tbsCertificate.PublicKey.GetKeyBytes();
    }
    public System.DateTime NotBefore {
        get {
            return _tbsCertificate.Validity.NotBefore;
        }
    }
    public System.DateTime NotAfter {
        get {
            return _tbsCertificate.Validity.NotAfter;
        }
    }
    public Rebex.Security.Certificates.CertificateExtensionCollection Extensions {
        get {
            return _tbsCertificate.Extensions;
        }
    }
    /// <summary>
    /// Hashes the kept TBS bytes with the hash named by the signature algorithm, so the digest
    /// covers exactly the bytes that were signed.
    /// </summary>
    public byte[] ComputeHash() {
        Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm = _signatureAlgorithm.GetHashAlgorithmId(true);
        return HashComputer2.ComputeHash(hashAlgorithm, _tbsData.Data);
    }
    /// <summary>
    /// Checks the stored signature over the kept TBS bytes with the issuer certificate, using the
    /// same hash selection and PKCS format as CmsSigner.Sign.
    /// </summary>
    public bool VerifySignature(Rebex.Security.Certificates.Certificate issuerCertificate) {
        Rebex.Security.Cryptography.SignatureParameters parameters = new Rebex.Security.Cryptography.SignatureParameters();
        parameters.HashAlgorithm = _signatureAlgorithm.GetHashAlgorithmId(true);
        parameters.Format = Rebex.Security.Cryptography.SignatureFormat.Pkcs;
        return issuerCertificate.VerifyData(_tbsData.Data, _signatureValue.Content, parameters);
    }
    public byte[] SignatureValue {
        get {
            return _signatureValue.Content;
        }
    }
    public int GetVersion() {
        return _tbsCertificate.GetVersion();
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
    }
    Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        // Positions 0 to 2 map to the TBS bytes, the algorithm and the signature; the TBS part is
        // kept as raw content, so its bytes stay unchanged for verification.
        switch (index) {
        case 0:
            _tbsData = new ContentNode();
            return _tbsData;
        case 1:
            _signatureAlgorithm = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
            return _signatureAlgorithm;
        case 2:
            _signatureValue = new BitStringNode();
            return _signatureValue;
        default:
            return null;
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] buffer, int offset, int count) {
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2() {
        // All three elements are required before the TBS bytes are parsed.
        if (_tbsData == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67173));
        }
        if (_signatureAlgorithm == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67132));
        }
        if (_signatureValue == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67278));
        }
        _tbsCertificate = new TbsCertificate();
        Asn1DecodingStream.Decode(_tbsCertificate, _tbsData.Data);
        // Both identifiers are DER-encoded and compared with IntegerValue.AreEqual; a certificate
        // whose outer and inner signature algorithms differ is rejected.
        byte[] outerAlgorithm = DerWriter.Encode(_signatureAlgorithm);
        byte[] innerAlgorithm = DerWriter.Encode(_tbsCertificate.Signature);
        if (!IntegerValue.AreEqual(outerAlgorithm, innerAlgorithm)) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67306));
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer) {
        Rebex.Security.Cryptography.Asn1.IAsn1Node[] items = new Rebex.Security.Cryptography.Asn1.IAsn1Node[3];
        items[0] = _tbsData;
        items[1] = _signatureAlgorithm;
        items[2] = _signatureValue;
        writer.WriteSequenceItems(items);
    }
}
