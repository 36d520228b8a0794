/*
 * Models a CMS key transport recipient entry. The abstract RecipientInfo holds the link to the
 * parent EnvelopedData, and KeyTransRecipientInfo fills it in one of two ways: from an RSA
 * certificate, or by ASN.1 decoding. When built from a certificate, the constructor fixes the
 * version, subject identifier, key encryption algorithm and chain, and SetEnvelope then encrypts
 * the envelope's content key with the certificate's public key. When decoded, AddChild fills the
 * fields by index according to the version, FindCertificates can supply the chain, and Encrypt
 * recovers the content key with the private key. Accept writes the fields back as a DER sequence.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;


/// <summary>
/// Base for recipient entries. Each instance is tied to at most one EnvelopedData through
/// SetEnvelope, and subclasses supply the identity, algorithm, key and certificate data.
/// </summary>
internal abstract class RecipientInfo
{
    /// <summary>
    /// Parent enveloped data.
    /// </summary>
    private EnvelopedData data;



    public abstract SubjectIdentifier Identifier
    { get; }

    public abstract AlgorithmIdentifier EncryptionAlgorithm
    { get; }

    public abstract byte[] EncryptedKey
    { get; }

    public abstract Certificate Certificate
    { get; }

    public abstract CertificateChain CertificateChain
    { get; }

    internal abstract void FindCertificates(CertificateStore store, ICertificateFinder finder);

    internal abstract byte[] Encrypt(bool silent);

    internal abstract bool CanEncrypt(bool silent);

    internal abstract bool IsTrusted
    { get; }

    internal abstract bool HasKeyUsage();

    internal abstract int Version
    { get; }

    internal abstract RecipientInfo Clone();

    /// <summary>
    /// Returns null unless a subclass can derive parameters from its key encryption algorithm.
    /// </summary>
    public virtual EncryptionParameters GetEncryptionParameters()
    {
        return null;
    }

    /// <summary>
    /// Pointer to a parent <see cref="EnvelopedData"/> instance.
    /// </summary>
    internal EnvelopedData Envelope { get => data; }

    /// <summary>
    /// A null value is ignored, so it neither sets nor locks the envelope. A second non-null value
    /// throws, even when it is the same instance.
    /// </summary>
    internal virtual void SetEnvelope(EnvelopedData value)
    {
        if (value == null)
            return;

        // we accept only single "set" operation
        if (this.data != null)
            throw new CryptographicException(StringLookup.GetString(70202));

        this.data = value;
    }

    protected RecipientInfo()
    {
    }
}

/// <summary>
/// Content of the RecipientInfo structure (KeyTransport choice allowed).
/// </summary>
internal class KeyTransRecipientInfo : RecipientInfo, IAsn1Node
{
    /// <summary>
    /// Identification of the recipient.
    /// </summary>
    private SubjectIdentifier subjectIdentifier;

    /// <summary>
    /// Key encryption algorithm.
    /// </summary>
    private AlgorithmIdentifier keyEncryptionAlgorithm;

    /// <summary>
    /// Cached copy of the key encryption algorithm.
    /// </summary>
    private AlgorithmIdentifier keyEncryptionAlgorithmResult;

    /// <summary>
    /// Encrypted key.
    /// </summary>
    private OctetStringValue encryptedKey;

    /// <summary>
    /// Recipient's certificate chain for key encryption.
    /// </summary>
    private CertificateChain certificateChain;

    /// <summary>
    /// Number of RecipientInfo structure version (see RFC 3852, 6.1)
    /// </summary>
    private IntegerValue version;

    /// <summary>
    /// Backing member of <see cref="EncryptedKey"/> property.
    /// </summary>
    private byte[] encryptedKeyValue;

    /// <summary>
    /// Empty c'tor for decoding.
    /// </summary>
    internal KeyTransRecipientInfo()
    {
    }


    public KeyTransRecipientInfo(Certificate cert) : this(cert, null, SubjectIdentifierType.IssuerAndSerialNumber)
    {
    }

    public KeyTransRecipientInfo(Certificate cert, SubjectIdentifierType type)  : this(cert, null, type)
    {
    }


    public KeyTransRecipientInfo(Certificate cert, EncryptionParameters encryptionParams) : this(cert, encryptionParams, SubjectIdentifierType.IssuerAndSerialNumber)
    {
    }


    /// <summary>
    /// Initializes a new instance of KeyTransRecipientInfo class that uses the given recipient certificate for key encryption
    /// and given subject identifier type.
    /// </summary>
    /// <param name="cert">Recipient's certificate</param>
    /// <param name="encryptionParams">Key encryption parameters</param>
    /// <param name="type">Subject identifier type</param>
    public KeyTransRecipientInfo(Certificate cert, EncryptionParameters encryptionParams, SubjectIdentifierType type)
    {
        if (cert == null)
            throw new ArgumentNullException(StringLookup.GetString(70399));

        int versionNumber;
        // The version follows the CMS rule for this structure: 0 when the recipient is named by
        // issuer and serial number, 2 when it is named by subject key identifier. Other identifier
        // types are rejected before any key work.
        switch (type)
        {
            case SubjectIdentifierType.IssuerAndSerialNumber:
                versionNumber = 0;
                break;
            case SubjectIdentifierType.SubjectKeyIdentifier:
                versionNumber = 2;
                break;
            default:
                throw new ArgumentException(StringLookup.GetString(70378), StringLookup.GetString(70277));
        }

        // Only RSA certificates are accepted, since both padding branches below produce RSA key
        // transport identifiers.
        if (cert.KeyAlgorithm != KeyAlgorithm.RSA)
            throw new CryptographicException(StringLookup.GetString(70317));

        // The key size is passed so BuildPaddingInfo can settle the padding from the given
        // parameters. With null parameters, the padding it picks decides which branch runs below.
        int keyLength = cert.GetKeySize();
        HashSpec padding;
        EncryptionParameters.BuildPaddingInfo(
            encryptionParams,
            AsymmetricKeyAlgorithmId.RSA,
            keyLength,
            null,
            out padding);


        // OAEP stores its settings as DER-encoded parameters, and PKCS#1 padding uses an ASN.1
        // NULL parameter. Any other padding kind throws.
        switch (padding.Kind)
        {
            case PaddingMode3.Oaep:
                RsaOaepParameters parameterData = new RsaOaepParameters(padding);
                this.keyEncryptionAlgorithm = new AlgorithmIdentifier((ObjectIdentifier)StringLookup.GetString(66576), DerWriter.Encode(parameterData));
                break;
            case PaddingMode3.Pkcs1:
                this.keyEncryptionAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(11644)), new NullValue().EncodeToBytes());
                break;
            default:
                throw new CryptographicException(StringLookup.GetString(76348));
        }

        this.version = new IntegerValue(versionNumber);
        this.subjectIdentifier = new SubjectIdentifier(cert, type);

        // The chain is built at construction by the current validator. Its first element is the
        // certificate that SetEnvelope later uses to encrypt the content key.
        this.certificateChain = CertificateValidator.GetCurrentOrDefault().BuildChain(cert);
    }


    /// <summary>
    /// The copy shares the version, identifier, algorithm, encrypted key and chain objects with the
    /// original. The cached algorithm copy and cached key bytes start as null and are recreated on
    /// first read. The copy has no envelope, so SetEnvelope can still be called on it.
    /// </summary>
    internal override RecipientInfo Clone()
    {
        KeyTransRecipientInfo copy = new KeyTransRecipientInfo();

        copy.version = this.version;
        copy.subjectIdentifier = this.subjectIdentifier;
        copy.keyEncryptionAlgorithm = this.keyEncryptionAlgorithm;
        copy.encryptedKey = this.encryptedKey;
        copy.certificateChain = this.certificateChain;

        return copy;
    }

    internal override int Version => this.version.ToInt32();


    public override SubjectIdentifier Identifier
    {
        get { return this.subjectIdentifier; }
    }


    /// <summary>
    /// Returns a single cached copy of the identifier, so changes a caller makes to it do not alter
    /// the value written by Accept. Later reads return that same cached copy.
    /// </summary>
    public override AlgorithmIdentifier EncryptionAlgorithm
    {
        get
        {
            if (this.keyEncryptionAlgorithm == null)
                return null;
            if (this.keyEncryptionAlgorithmResult == null)
                this.keyEncryptionAlgorithmResult = this.keyEncryptionAlgorithm.Copy();
            return this.keyEncryptionAlgorithmResult;
        }
    }

    public override EncryptionParameters GetEncryptionParameters()
    {
        if (this.keyEncryptionAlgorithm == null)
            return null;
        return this.keyEncryptionAlgorithm.GetEncryptionParameters();
    }


    /// <summary>
    /// Returns the encrypted symmetric (content encryption) key.
    /// </summary>
    /// <remarks>
    /// The copy is lazily created and returned for consequent calls.
    /// </remarks>
    public override byte[] EncryptedKey
    {
        get
        {
            // Null when no key has been decoded or set. The bytes are cloned once and cached;
            // SetEncryptedKey clears the cache so the next read reflects the new key.
            if (this.encryptedKey == null || this.encryptedKey.Content == null)
                return null;
            if (this.encryptedKeyValue == null)
                this.encryptedKeyValue = (byte[]) this.encryptedKey.Content.Clone();
            return this.encryptedKeyValue;
        }
    }

    internal void SetEncryptedKey(byte[] data)
    {
        this.encryptedKey = new OctetStringValue(data);
        this.encryptedKeyValue = null;
    }

    /// <summary>
    /// The recipient certificate is the first chain element. An empty chain is reported as null,
    /// here and in CertificateChain.
    /// </summary>
    public override Certificate Certificate
    {
        get
        {
            if (this.certificateChain == null || this.certificateChain.Count == 0)
                return null;
            return this.certificateChain[0];
        }
    }

    public override CertificateChain CertificateChain
    {
        get
        {
            if (this.certificateChain == null || this.certificateChain.Count == 0)
                return null;
            return this.certificateChain;
        }
    }


    /// <summary>
    /// If no chain is found, the existing chain, including one built by the constructor, stays in
    /// place.
    /// </summary>
    internal override void FindCertificates(CertificateStore store, ICertificateFinder finder)
    {
        CertificateChain chain = this.subjectIdentifier.FindCertificateChain(store, finder);
        if (chain != null)
            this.certificateChain = chain;
    }


    /// <summary>
    /// True when a chain exists and its first certificate reports that it is in a store.
    /// </summary>
    internal override bool IsTrusted
    {
        get
        {
            return this.certificateChain != null && this.certificateChain[0].IsInStore();
        }
    }


    /// <summary>
    /// Applies the same checks as Encrypt apart from the algorithm parameters. True only when a
    /// chain, an encrypted key, an RSA first certificate and its private key are all present.
    /// </summary>
    internal override bool CanEncrypt(bool silent)
    {
        if (this.certificateChain == null
            || this.encryptedKey == null
            || this.encryptedKey.Content == null)
            return false;

        if ((this.certificateChain[0].KeyAlgorithm) != KeyAlgorithm.RSA)
            return false;

        // must have private key part
        return this.certificateChain[0].HasPrivateKey(silent);
    }

    /// <summary>
    /// Recovers the content key by decrypting the stored encrypted key with the first certificate's
    /// RSA private key, using parameters decoded from the key encryption algorithm. Each missing
    /// piece yields null rather than an exception, and silent is copied into the parameters before
    /// decryption.
    /// </summary>
    internal override byte[] Encrypt(bool silent)
    {
        if (this.certificateChain == null
            || this.encryptedKey == null
            || this.encryptedKey.Content == null)
            return null;

        if ((this.certificateChain[0].KeyAlgorithm) != KeyAlgorithm.RSA)
            return null;

        EncryptionParameters encParams = this.keyEncryptionAlgorithm.GetEncryptionParameters();
        if (encParams == null)
            return null;

        if (!this.certificateChain[0].HasPrivateKey(silent))
            return null;

        encParams.Silent = silent;
        return this.certificateChain[0].RsaDecryptBlock(this.encryptedKey.Content, encParams);
    }

    /// <summary>
    /// The base call runs first, so a second envelope throws before any key work. A recipient built
    /// from a certificate gets the envelope's content key RSA-encrypted with the certificate's
    /// public key and stored. A decoded recipient that already has an encrypted key keeps it. A
    /// non-RSA certificate leaves the key unset without error, while a missing content key or
    /// unusable parameters throw.
    /// </summary>
    internal override void SetEnvelope(EnvelopedData value)
    {
        base.SetEnvelope(value);

        if (value == null)
            return;

        // key already present
        if (this.encryptedKey != null)
            return;

        if ((this.certificateChain[0].KeyAlgorithm) != KeyAlgorithm.RSA)
            return;

        byte[] contentKey = value.GetContentEncryptionKey();
        if (contentKey == null)
            throw new CryptographicException(StringLookup.GetString(70522));

        EncryptionParameters encParams = this.keyEncryptionAlgorithm.GetEncryptionParameters();
        if (encParams == null)
            throw new CryptographicException(StringLookup.GetString(70408));

        byte[] encrypted = this.certificateChain[0].RsaEncryptBlock(contentKey, encParams);
        this.encryptedKey = new OctetStringValue(encrypted);
    }

    /// <summary>
    /// With no certificate the check passes. Otherwise the certificate's key usage must include key
    /// encipherment.
    /// </summary>
    internal override bool HasKeyUsage()
    {
        Certificate certificate = this.Certificate;
        if (certificate == null)
            return true;
        return (certificate.GetKeyUsage() & KeyUses.KeyEncipherment) != 0;
    }


    #region - IAsn1Node -

    void IAsn1Node.WriteTag(Asn1Type type, bool indefinite, int length)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, indefinite);
    }

    /// <summary>
    /// Index 0 is always the version, and it decides the layout of the later fields; if no version
    /// was read, 0 is assumed. For example, version 0 reads the identifier at index 1, the
    /// algorithm at 2 and the key at 3. Version 2 reads the algorithm at 1, the key at 2 and the
    /// identifier at index 65536. Any other version throws, and unknown indexes return null.
    /// </summary>
    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool isDefinite, int structureIndex)
    {
        if (structureIndex == 0)
        {
            this.version = new IntegerValue();
            return this.version;
        }

        int versionNumber = 0;
        if (this.version != null)
            versionNumber = this.version.ToInt32();

        if (versionNumber == 0)
        {
            switch (structureIndex)
            {
                case 1:
                    this.subjectIdentifier = new SubjectIdentifier(SubjectIdentifierType.IssuerAndSerialNumber);
                    return this.subjectIdentifier.ToAsn1Node();
                case 2:
                    this.keyEncryptionAlgorithm = new AlgorithmIdentifier();
                    return this.keyEncryptionAlgorithm;
                case 3:
                    this.encryptedKey = new OctetStringValue();
                    return this.encryptedKey;
                default:
                    return null;
            }
        }

        if (versionNumber == 2)
        {
            switch (structureIndex)
            {
                case 1:
                    this.keyEncryptionAlgorithm = new AlgorithmIdentifier();
                    return this.keyEncryptionAlgorithm;
                case 2:
                    this.encryptedKey = new OctetStringValue();
                    return this.encryptedKey;
                case 65536:
                    this.subjectIdentifier = new SubjectIdentifier(SubjectIdentifierType.SubjectKeyIdentifier);
                    return this.subjectIdentifier.ToAsn1Node();
                default:
                    return null;
            }
        }

        throw new CryptographicException(StringLookup.GetString(70434));
    }

    /// <summary>
    /// Content arrives through the child nodes, so the sequence itself takes no bytes.
    /// </summary>
    void IAsn1Node.WriteContent(byte[] input, int position, int length)
    {
    }

    /// <summary>
    /// Runs after decoding to require that the identifier, algorithm and encrypted key were all
    /// present. The version is not checked here.
    /// </summary>
    void IAsn1Node.Close2()
    {
        if (this.subjectIdentifier == null)
            throw new CryptographicException(StringLookup.GetString(70640));

        if (this.keyEncryptionAlgorithm == null)
            throw new CryptographicException(StringLookup.GetString(70538));

        if (this.encryptedKey == null)
            throw new CryptographicException(StringLookup.GetString(72789));
    }

    /// <summary>
    /// Writes the four fields as one sequence: version, identifier, algorithm, encrypted key. All
    /// of them must be set, as after a complete decode or after the constructor followed by
    /// SetEnvelope.
    /// </summary>
    void IAsn1Node.Accept(DerWriter writer)
    {
        writer.WriteSequenceItems(new IAsn1Node[] {
            this.version,
            this.subjectIdentifier.ToAsn1Node(),
            this.keyEncryptionAlgorithm,
            this.encryptedKey });
    }

    #endregion - IAsn1Node -
}
