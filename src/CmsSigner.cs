/// <summary>
/// Produces PKCS-format signatures for a signature algorithm fixed at construction, using either a
/// certificate or a DiffieHellmanHelper as the signing source. The identifier is also exposed, so
/// SignedCertificate can read it through IKeyEncoder and embed the same algorithm it signs with.
/// </summary>
internal class CmsSigner : IKeyEncoder {
    private readonly Rebex.Security.Certificates.Certificate _certificate;
    private readonly DiffieHellmanHelper _keyHelper;
    private readonly Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier _signatureAlgorithm;
    public Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier SignatureAlgorithm {
        get {
            return _signatureAlgorithm;
        }
    }
    /// <summary>
    /// Leaves _certificate null, so Sign goes to the key helper; the helper supplies the identifier
    /// for the requested hash.
    /// </summary>
    public CmsSigner(DiffieHellmanHelper keyHelper, System.Nullable<Rebex.Security.Certificates.SignatureHashAlgorithm> hashAlgorithm) {
        _keyHelper = keyHelper;
        _signatureAlgorithm = keyHelper.GetAlgorithmIdentifier(hashAlgorithm);
    }
    public CmsSigner(Rebex.Security.Certificates.Certificate certificate, System.Nullable<Rebex.Security.Certificates.SignatureHashAlgorithm> hashAlgorithm) {
        _certificate = certificate;
        _signatureAlgorithm = Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier.CreateForSignature(certificate.GetPublicKeyAlgorithm(), hashAlgorithm);
    }
    /// <summary>
    /// The hash is taken from the stored identifier, not passed in, so the digest always matches
    /// the identifier that callers embed. When a certificate is set, it is used instead of the key
    /// helper.
    /// </summary>
    public byte[] Sign(byte[] data) {
        Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm = _signatureAlgorithm.GetHashAlgorithmId(true);
        Rebex.Security.Cryptography.SignatureParameters parameters = new Rebex.Security.Cryptography.SignatureParameters();
        parameters.HashAlgorithm = hashAlgorithm;
        parameters.Format = Rebex.Security.Cryptography.SignatureFormat.Pkcs;
        if (_certificate != null) {
            return _certificate.SignData(data, parameters);
        }
        return _keyHelper.SignData(data, parameters);
    }
}
