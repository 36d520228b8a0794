/*
 * Builds, signs, encodes, decodes and verifies one signer entry of a signed-data structure.
 * Signing and verification both depend on the owning SignedData, which supplies the content digest
 * and content type, and on a certificate chain whose first element is the signing certificate.
 * Before signing, attributes, signing time and originator can still be changed, and each encode
 * regenerates the signed attributes. SignInternal freezes them, keeps their encoded bytes in
 * extendedInfo and stores the signature. On decoding, AddChild fills the fields per tag and Close2
 * rebuilds the attribute views. An empty signature there marks the entry as unsigned.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;


#region pkcs.SignerInfo


/// <summary>
/// Represents a signer of signed data. Used for both creating and verifying digital signatures.
/// </summary>
internal class SignerInfo : IAsn1Node
{
    #region Variables

    /// <summary>
    /// Holds the version integer (1 or 3), which IdentifierTag exposes and AddChild uses to choose
    /// how child tags are mapped.
    /// </summary>
    private IntegerValue data;
    private SubjectIdentifier signerIdentifier;
    private readonly bool silent;
    /// <summary>
    /// Digest algorithm identifier. It selects the owner's digest and the hash used over the signed
    /// attributes.
    /// </summary>
    private AlgorithmIdentifier digestAlgorithm;
    private ObjectIdentifier hashAlgorithmOid;
    /// <summary>
    /// Raw DER bytes of the signed attributes, as hashed and signed. It stays null when there are
    /// no signed attributes or the entry is unsigned.
    /// </summary>
    private ContentNode extendedInfo;
    private CryptographicAttributeCollection authenticatedAttributes;
    /// <summary>
    /// 1970-01-01 means "no signing time". Signing replaces it with the current time, and
    /// ReadSigningTime returns it when the attribute is absent.
    /// </summary>
    private DateTime signingTime;
    /// <summary>
    /// Exposed as OriginatorIdentifier. UpdateSignedAttributes turns it into attributes and
    /// ReadCountersigner restores it.
    /// </summary>
    private SubjectIdentifier countersigner;
    private ExtensionCollection2 supportedAlgorithms;
    private AlgorithmIdentifier signatureAlgorithm;
    /// <summary>
    /// Lazily created copy that SignatureAlgorithmIdentifier hands out, so callers never receive
    /// signatureAlgorithm itself.
    /// </summary>
    private AlgorithmIdentifier signatureAlgorithmCopy;
    /// <summary>
    /// Non-null exactly when the entry is signed. Close2 turns an empty decoded value back into
    /// null.
    /// </summary>
    private OctetStringValue signature;
    private CryptographicAttributeCollection unauthenticatedAttributes;
    private CertificateChain certificateChain;
    private SignedData owner;
    /// <summary>
    /// Cached clone of the signature content for SignatureBytes.
    /// </summary>
    private byte[] signatureBytes;

    #endregion

    #region Signer Info

    /// <summary>
    /// Gets the <see cref="SubjectIdentifier"/> representing the signer's certificate.
    /// </summary>
    public SubjectIdentifier SignerIdentifier { get { return this.signerIdentifier; } }

    /// <summary>
    /// Gets the algorithm used to calculate the message digest.
    /// </summary>
    /// <returns>
    /// An <see cref="ObjectIdentifier"/> that represents the value of the hash algorithm OID.
    /// </returns>
    public ObjectIdentifier DigestAlgorithmOid { get { return (this.digestAlgorithm == null) ? null : (this.hashAlgorithmOid ?? (this.hashAlgorithmOid = new ObjectIdentifier(this.digestAlgorithm.Oid))); } }

    /// <summary>
    /// Gets the message digest hashing algorithm used for verifying the message digest signature.
    /// </summary>
    /// <returns>Hashing algorithm</returns>
    public SignatureHashAlgorithm GetHashAlgorithm()
    {
        // Requires a digest algorithm, which every constructor path and a successful Close2
        // provide.
        return this.digestAlgorithm.GetSignatureHashAlgorithm();
    }

    internal bool IsSigned { get { return this.signature != null; } }

    internal bool MatchesDigestAlgorithm(AlgorithmIdentifier hash)
    {
        // Compares the dotted OID strings only, so parameters of the two identifiers are ignored.
        // The hash argument must be non-null.
        return this.digestAlgorithm != null && this.digestAlgorithm.Oid.Value == hash.Oid.Value;
    }

    /// <summary>
    /// Gets the algorithm used for creating the signature for the message digest encryption.
    /// </summary>
    /// <returns>
    /// An <see cref="AlgorithmIdentifier"/> that represents the signature's algorithm.
    /// </returns>
    public AlgorithmIdentifier SignatureAlgorithmIdentifier { get { return (this.signatureAlgorithm == null) ? null : (this.signatureAlgorithmCopy ?? (this.signatureAlgorithmCopy = this.signatureAlgorithm.Copy())); } }

    /// <summary>
    /// Gets the signature value.
    /// </summary>
    /// <returns>
    /// An array of byte values that represents the signature.
    /// </returns>
    public byte[] SignatureBytes { get { return (this.signature == null) ? null : (this.signatureBytes ?? (this.signatureBytes = (byte[])this.signature.Content.Clone())); } }

    /// <summary>
    /// Gets the signed attributes of the signer.
    /// </summary>
    /// <returns>
    /// A <see cref="CryptographicAttributeCollection"/> object that contains the signed attributes.
    /// </returns>
    public CryptographicAttributeCollection SignedAttributes { get { return this.authenticatedAttributes; } }

    /// <summary>
    /// Gets the unsigned attributes of the signer.
    /// </summary>
    /// <returns>
    /// A <see cref="CryptographicAttributeCollection"/> object that represents the unsigned attributes of the signer.
    /// </returns>
    public CryptographicAttributeCollection UnsignedAttributes { get { return this.unauthenticatedAttributes; } }

    /// <summary>
    /// Gets the signer's certificate.
    /// </summary>
    /// <returns>
    /// A <see cref="Certificate"/> object that represents the signer's certificate.
    /// </returns>
    public Certificate SignerCertificate { get { return (this.certificateChain == null) ? null : (this.certificateChain.Count == 0) ? null : this.certificateChain[0]; } }

    /// <summary>
    /// Gets the signer's <see cref="CertificateChain"/> of certificates.
    /// </summary>
    /// <returns>
    /// A <see cref="CertificateChain"/> object that contains a list of certificates.
    /// </returns>
    public CertificateChain Certificates { get { return (this.certificateChain == null) ? null : (this.certificateChain.Count == 0) ? null : this.certificateChain; } }

    /// <summary>
    /// Gets or sets the signing time of the current <see cref="SignerInfo"/> object.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.DateTime"/> object representing the signing time of the current <see cref="SignerInfo"/> object.
    /// </returns>
    /// <exception cref="CryptographicException">The signer was already signed.</exception>
    public DateTime SigningTime
    {
        // Remains 1970-01-01 until a time is set, a signed entry is decoded with the attribute, or
        // signing fills in the current time.
        get { return this.signingTime; }
        set
        {
            // Once signed, the time is already inside the signed attributes and cannot change
            // without invalidating the signature.
            if (this.signature != null)
                throw new CryptographicException(StringLookup.GetString(71876));
            this.signingTime = value;
        }
    }

    /// <summary>
    /// Gets or sets the originator <see cref="SubjectIdentifier"/> of the current <see cref="SignerInfo"/> object.
    /// </summary>
    /// <exception cref="CryptographicException">The signer was already signed.</exception>
    public SubjectIdentifier OriginatorIdentifier
    {
        get { return this.countersigner; }
        set
        {
            // Like SigningTime, the originator is part of the signed attributes and is frozen once
            // a signature exists.
            if (this.signature != null)
                throw new CryptographicException(StringLookup.GetString(71813));
            this.countersigner = value;
        }
    }

    /// <summary>
    /// Gets the supported algorithms.
    /// </summary>
    public ExtensionCollection2 SupportedAttributes { get { return this.supportedAlgorithms; } }

    /// <summary>
    /// Returns the version integer: 1 for issuer-and-serial-number identifiers, 3 for subject key
    /// identifiers, as set in the constructor.
    /// </summary>
    internal int IdentifierTag { get { return this.data.ToInt32(); } }

    internal SignedData SignedDataContent { get { return this.owner; } }

    internal void SetSignedData(SignedData signedData)
    {
        // A null owner is ignored. A second, different owner is rejected, so an entry belongs to
        // at most one SignedData through this method; Clone sets the owner directly instead.
        if (signedData == null)
            return;

        if (this.owner != null)
            throw new CryptographicException(StringLookup.GetString(72057));

        this.owner = signedData;
    }

    internal void LoadCertificateChain(CertificateStore certificateStore, ICertificateFinder certificateFinder)
    {
        // Keeps any existing chain when the lookup returns null, so a chain built at construction
        // is not lost.
        CertificateChain certificateChain = this.signerIdentifier.FindCertificateChain(certificateStore, certificateFinder);
        if (certificateChain != null)
            this.certificateChain = certificateChain;
    }

    internal void CollectCertificates(CertificateCollection certificateCollection, CertificateIncludeOption option)
    {
        if (this.certificateChain == null)
            return;
        if (this.certificateChain.Count < 1)
            return;
        // The signing certificate is added whenever the chain is non-empty, regardless of the
        // option, but only once per collection.
        bool contains = certificateCollection.ContainsCertificate(this.certificateChain[0]);

        if (!contains)
            certificateCollection.Add(this.certificateChain[0]);

        if (option == CertificateIncludeOption.EndCertificateOnly)
            return;

        // Adds intermediates in chain order. For example, with chain [leaf, intermediate, root]
        // and ExcludeRoot, leaf and intermediate are added, and root is skipped only if it is the
        // last element and its issuer name equals its subject name.
        for (int i = 1; i < this.certificateChain.Count; i++)
        {
            Certificate certificate = this.certificateChain[i];
            if (option == CertificateIncludeOption.ExcludeRoot && i == this.certificateChain.Count - 1 && certificate.GetIssuerName() == certificate.GetSubjectName())
                return;

            if (!certificateCollection.ContainsCertificate(certificate))
                certificateCollection.Add(certificate);
        }
    }

    /// <summary>
    /// Gets the algorithm parameters used to create the signature for the message digest encryption.
    /// </summary>
    /// <returns>
    /// An <see cref="SignatureParameters"/> object that represents algorithm parameters.
    /// </returns>
    public SignatureParameters GetSignatureParameters()
    {
        if (this.digestAlgorithm == null || this.signatureAlgorithm == null)
            return null;

        // A default HashingAlgorithmId means the digest OID was not recognized, so no parameters
        // can be produced.
        HashingAlgorithmId hashAlgorithmId = this.digestAlgorithm.GetHashAlgorithmId(false);
        if (hashAlgorithmId == default(HashingAlgorithmId))
            return null;

        SignatureParameters signatureParameters = this.signatureAlgorithm.GetSignatureParameters(hashAlgorithmId);
        if (signatureParameters == null)
            return null;

        return signatureParameters;
    }

    #endregion

    #region Verification

    /// <summary>
    /// Same as <see cref="SignerInfo.Verify(bool, ValidationOptions)"/> with <code>onlyVerifySignature=false</code> and <code>validationOptions=ValidationOptions.None</code>.
    /// </summary>
    /// <returns>Result of verification.</returns>
    public ValidationState Verify()
    {
        // Uses the automatic chain engine and Verifying mode, in which CheckPurpose always passes.
        return this.VerifyWithOptions(false, ValidationOptions.None, CertificateChainEngine.Auto, SignerMode.Verifying);
    }

    /// <summary>
    /// Verifies whether the digital signature is valid and optionally validates the signing certificate.
    /// </summary>
    /// <param name="onlyVerifySignature">Specifies whether the validation should not cover only a simple verification.
    ///    If true, only the signature is verified. If false, the complete validation of certificate is also performed.</param>
    /// <param name="validationOptions"> Certificate validation options.</param>
    /// <returns>Result of verification.</returns>
    public ValidationState Verify(bool onlyVerifySignature, ValidationOptions validationOptions)
    {
        return this.VerifyWithOptions(onlyVerifySignature, validationOptions, CertificateChainEngine.Auto, SignerMode.Verifying);
    }

    /// <summary>
    /// Verifies whether the digital signature is valid and optionally validates the signing certificate.
    /// </summary>
    /// <param name="onlyVerifySignature">Specifies whether the validation should not cover only a simple verification.
    ///    If true, only the signature is verified. If false, the complete validation of certificate is also performed.</param>
    /// <param name="validationOptions"> Certificate validation options.</param>
    /// <param name="validationEngine">Certificate chain building engine to use.</param>
    /// <returns>Result of verification.</returns>
    public ValidationState Verify(bool onlyVerifySignature, ValidationOptions validationOptions, CertificateChainEngine validationEngine)
    {
        return this.VerifyWithOptions(onlyVerifySignature, validationOptions, validationEngine, SignerMode.Verifying);
    }

    /// <summary>
    /// Checks run in order and stop at the first fatal problem. A missing owner digest, a
    /// mismatched message-digest attribute, a missing chain, an unsupported hash or key algorithm,
    /// or a bad signature each add a flag and return at once. A content-type mismatch or wrong key
    /// usage only adds a flag and continues. The certificate validation result is merged last.
    /// </summary>
    internal ValidationState VerifyWithOptions(bool onlyVerifySignature, ValidationOptions validationOptions, CertificateChainEngine validationEngine, SignerMode signerMode)
    {
        ValidationState result = new ValidationState();
        // The owner computes the content digest for this signer's digest algorithm. Null means it
        // cannot do so for this algorithm.
        byte[] signedData = this.owner.GetDigest(this.digestAlgorithm);

        if (signedData == null)
        {
            result.AddFlag(SignatureValidationStatus.UnsupportedHashAlgorithm);
            return result;
        }

        // With signed attributes, the signature covers the attributes rather than the content, so
        // the content is bound through the message-digest attribute, which must equal the owner's
        // digest.
        if (this.extendedInfo != null)
        {
            ObjectIdentifier contentType = this.ReadContentType();
            if (this.owner.ContentTypeOid.Value != contentType.Value)
                result.AddFlag(SignatureValidationStatus.WrongContentType);

            byte[] currentDigest = this.ReadMessageDigest();
            if (!IntegerValue.AreEqual(signedData, currentDigest))
            {
                result.AddFlag(SignatureValidationStatus.BadSignature);
                return result;
            }
        }

        // The first certificate supplies the verification key, so a missing or empty chain means
        // no key.
        if (this.certificateChain == null || this.certificateChain.Count == 0)
        {
            result.AddFlag(SignatureValidationStatus.ErrorBuildChain);
            return result;
        }

        HashingAlgorithmId algId = this.digestAlgorithm.GetHashAlgorithmId(false);
        if (algId == default(HashingAlgorithmId) || !HashComputer2.IsSupported(algId))
        {
            result.AddFlag(SignatureValidationStatus.UnsupportedHashAlgorithm);
            return result;
        }

        SignatureParameters signatureParameters = this.signatureAlgorithm.GetSignatureParameters(algId);

        if (signatureParameters == null)
        {
            result.AddFlag(SignatureValidationStatus.UnsupportedKeyAlgorithm);
            return result;
        }

        byte[] computedHash;
        // With signed attributes, the hash is taken over the stored attribute bytes, whose first
        // byte ReadSignedAttributes set to the SET tag. Without them, the owner's content digest
        // is verified directly.
        if (this.extendedInfo != null)
            computedHash = HashComputer2.ComputeHash(algId, this.extendedInfo.Data);
        else
            computedHash = signedData;

        bool signatureOk = this.certificateChain.VerifyHash(computedHash, this.signature.Content, signatureParameters);
        if (!signatureOk)
        {
            result.AddFlag(SignatureValidationStatus.BadSignature);
            return result;
        }

        // Stops after the cryptographic check, skipping the key-usage and chain-validation steps.
        if (onlyVerifySignature)
            return result;

        // Key usage is checked against the signing certificate only, and IgnoreWrongUsage skips
        // the check.
        if ((validationOptions & ValidationOptions.IgnoreWrongUsage) == 0 && !this.CheckPurpose(this.certificateChain[0], signerMode))
            result.AddFlag(SignatureValidationStatus.WrongUsage);

        ValidationResult chainResult = this.certificateChain.Validate(null, validationOptions, validationEngine);
        result.AddResult(chainResult);

        return result;
    }

    /// <summary>
    /// Decides whether a certificate may be used in the given mode. Only Signing inspects the
    /// certificate; Countersignature and Verifying accept any certificate, and unknown modes throw.
    /// </summary>
    private bool CheckPurpose(Certificate certificate, SignerMode signerMode)
    {
        switch (signerMode)
        {
            case SignerMode.Countersignature:
                return true;
            case SignerMode.Verifying:
                return true;
            case SignerMode.Signing:
                {
                    KeyUses keyUsages = certificate.GetKeyUsage();
                    // At least one of the DigitalSignature and NonRepudiation key-usage bits must
                    // be present.
                    if ((keyUsages & (KeyUses.DigitalSignature | KeyUses.NonRepudiation)) == 0)
                        return false;

                    string[] usages = certificate.GetEnhancedUsage();
                    // A null enhanced-usage list places no restriction. Otherwise one of the two
                    // accepted usage identifiers must appear in the list.
                    if (usages == null)
                        return true;

                    string[] supportedUsages = new string[] { StringLookup.GetString(67890), StringLookup.GetString(1795) };
                    return ArrayExtensions.IndexOfAny(usages, supportedUsages) >= 0;
                }
            default:
                throw new InvalidOperationException(StringLookup.GetString(67805));
        }
    }

    #endregion

    #region Create signature

    /// <summary>
    /// Computes a signature for this <see cref="SignerInfo"/> and attaches the signature to the <see cref="SignedData"/> object that contains it.
    /// <seealso cref="SignerInfo.Sign(SignOptions)"/> with <code>SignOptions.None</code>.
    /// </summary>
    public void Sign()
    {
        // Passes Verifying mode, for which CheckPurpose always returns true, so the usage check
        // does not reject the certificate.
        this.SignInternal(SignOptions.None, SignerMode.Verifying);
    }

    /// <summary>
    /// Computes a signature for this <see cref="SignerInfo"/> and attaches the signature to the <see cref="SignedData"/> object that contains it.
    /// </summary>
    /// <param name="flags"> Flags for creation of signature.</param>
    public void Sign(SignOptions flags)
    {
        this.SignInternal(flags, SignerMode.Verifying);
    }

    /// <summary>
    /// Signs once: an existing signature or a missing owner throws. The flow checks the certificate
    /// purpose and validates the hash algorithm and owner digest. It then builds and freezes the
    /// signed attributes (unless NoSignedAttributes), hashes their DER form and signs with the
    /// first certificate in the chain.
    /// </summary>
    internal void SignInternal(SignOptions flags, SignerMode signerMode)
    {
        if (this.signature != null)
            throw new CryptographicException(StringLookup.GetString(71937));

        if (this.owner == null)
            throw new CryptographicException(StringLookup.GetString(72157));

        // Reads certificateChain[0], so it needs a chain with at least one element, as the public
        // constructors build.
        if ((flags & SignOptions.IgnoreUsage) == 0 && !this.CheckPurpose(this.certificateChain[0], signerMode))
            throw new CryptographicException(StringLookup.GetString(72166));

        HashingAlgorithmId hashAlgorithmId = this.digestAlgorithm.GetHashAlgorithmId(false);

        if (hashAlgorithmId == default(HashingAlgorithmId))
            throw new CryptographicException(StringLookup.GetString(72107));

        if (!HashComputer2.IsSupported(hashAlgorithmId))
            throw new CryptographicException(StringLookup.GetString(72107));

        byte[] owerDigest = this.owner.GetDigest(this.digestAlgorithm);
        if (owerDigest == null)
            throw new CryptographicException(StringLookup.GetString(72107));

        // Treats any time at or before the 1970-01-01 sentinel as unset and stamps the current
        // local time.
        if (this.signingTime <= new DateTime(1970, 1, 1))
            this.signingTime = DateTime.Now;

        // The OID compared here is the one the constructor uses for PSS parameters. Any other
        // signature algorithm must map to an RSA or DSA key, or signing fails.
        if (this.signatureAlgorithm.Oid.Value != StringLookup.GetString(57777))
        {
            switch (this.signatureAlgorithm.GetKeyAlgorithm())
            {
                case KeyAlgorithm.RSA:
                case KeyAlgorithm.DSA:
                    break;
                default:
                    throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(72315), new object[] { this.signatureAlgorithm.Oid.Value }));
            }
        }

        SignatureParameters signatureParameters = this.signatureAlgorithm.GetSignatureParameters(hashAlgorithmId);
        if (signatureParameters == null)
            throw new CryptographicException(StringLookup.GetString(74472));

        // From here the capabilities list becomes read-only, since it is about to be encoded into
        // the signed attributes.
        this.supportedAlgorithms.SetReadOnly();

        byte[] hashToSign;
        if ((flags & SignOptions.NoSignedAttributes) == 0)
        {
            // Removes the content-type and message-digest attributes before re-adding them, so
            // repeated encodes or a caller-supplied copy never produce duplicates and the values
            // always match the owner.
            this.authenticatedAttributes.Remove(StringLookup.GetString(72194));
            this.authenticatedAttributes.Remove(StringLookup.GetString(72237));
            this.authenticatedAttributes.Add(new CryptographicAttributeNode(new ObjectIdentifier(StringLookup.GetString(72194)), new byte[][] { new Asn1Oid(this.owner.ContentInfo.ContentType).EncodeToBytes() }));
            this.authenticatedAttributes.Add(new CryptographicAttributeNode(new ObjectIdentifier(StringLookup.GetString(72237)), new byte[][] { new OctetStringValue(owerDigest).EncodeToBytes() }));
            // Adds signing time, capabilities and originator attributes. Freezing afterwards keeps
            // the signed set from changing after it is hashed.
            this.UpdateSignedAttributes(flags);
            this.authenticatedAttributes.SetReadOnly();
            byte[] digestToSign = DerWriter.Encode(this.authenticatedAttributes);
            // Keeps the exact encoded bytes so that Accept writes, and verification hashes, the
            // same bytes that were signed.
            this.extendedInfo = new ContentNode(digestToSign);
            hashToSign = HashComputer2.ComputeHash(hashAlgorithmId, digestToSign);
        }
        else
        {
            // Without signed attributes the owner's content digest is signed directly, and
            // extendedInfo stays null.
            hashToSign = owerDigest;
        }

        // Silent signing applies only when both the owner and this signer allow it.
        signatureParameters.Silent = this.owner.Silent && this.silent;
        byte[] signature = this.certificateChain[0].SignHash(hashToSign, signatureParameters);
        this.signature = new OctetStringValue(signature, false);
    }

    /// <summary>
    /// Rebuilds the four optional signed attributes from current field values. Each is removed
    /// first, so calling it again (Accept does so on every encode of an unsigned entry) never
    /// leaves duplicates.
    /// </summary>
    private void UpdateSignedAttributes(SignOptions flags)
    {
        this.authenticatedAttributes.Remove(StringLookup.GetString(72408));
        this.authenticatedAttributes.Remove(StringLookup.GetString(72387));
        this.authenticatedAttributes.Remove(StringLookup.GetString(72429));
        this.authenticatedAttributes.Remove(StringLookup.GetString(72338));

        // The sentinel time, or anything earlier, is left out entirely.
        if (this.signingTime > new DateTime(1970, 1, 1))
            this.authenticatedAttributes.Add(new CryptographicAttributeNode(new ObjectIdentifier(StringLookup.GetString(72408)), new byte[][] { new TimeValue(this.signingTime).EncodeToBytes() }));

        // Capabilities are written only when at least one is listed and the NoCapabilities flag is
        // clear.
        if (this.supportedAlgorithms.Count > 0 && (flags & SignOptions.NoCapabilities) == 0)
            this.authenticatedAttributes.Add(new CryptographicAttributeNode(new ObjectIdentifier(StringLookup.GetString(72387)), new byte[][] { DerWriter.Encode(this.supportedAlgorithms) }));

        if (this.countersigner == null)
            return;

        // The issuer-and-serial attribute is written only for an originator of that identifier
        // type, and NoIssuerSerialAttribute suppresses it.
        if ((flags & SignOptions.NoIssuerSerialAttribute) == 0 && this.countersigner.Type == SubjectIdentifierType.IssuerAndSerialNumber)
            this.authenticatedAttributes.Add(new CryptographicAttributeNode(new ObjectIdentifier(StringLookup.GetString(72338)), new byte[][] { DerWriter.Encode(this.countersigner.ToAsn1Node()) }));

        SubjectIdentifierBuilder recipientIdentifier = this.countersigner.GetRecipientIdentifier();
        if (recipientIdentifier != null)
            this.authenticatedAttributes.Add(new CryptographicAttributeNode(new ObjectIdentifier(StringLookup.GetString(72429)), new byte[][] { DerWriter.Encode(recipientIdentifier.GetNode()) }));
    }

    /// <summary>
    /// Decodes the stored raw signed-attribute bytes into a fresh collection. Without them the
    /// collection is empty. A signed entry's collection is made read-only.
    /// </summary>
    private CryptographicAttributeCollection ReadSignedAttributes(bool signed)
    {
        CryptographicAttributeCollection result = new CryptographicAttributeCollection();
        if (this.extendedInfo != null)
        {
            byte[] raw = this.extendedInfo.Data;
            raw[0] = 0x31; // for verifying signature is underlying tag Set
            Asn1DecodingStream.Decode(result, raw);
        }

        if (signed)
            result.SetReadOnly();

        return result;
    }

    private DateTime ReadSigningTime()
    {
        // Missing or empty attribute yields the 1970-01-01 sentinel, which matches an unset time
        // elsewhere in the class.
        CryptographicAttributeNode signingTimeAttribute = this.authenticatedAttributes[StringLookup.GetString(72408)];
        if (signingTimeAttribute == null || signingTimeAttribute.Values.Count == 0)
            return new DateTime(1970, 1, 1);

        return TimeValue.Decode(signingTimeAttribute.Raw).ToDateTime();
    }

    private SubjectIdentifier ReadCountersigner()
    {
        // The identifier attribute takes precedence. The issuer-and-serial attribute is read only
        // when it is missing or has no values.
        CryptographicAttributeNode signerInfoAttribute = this.authenticatedAttributes[StringLookup.GetString(72429)];

        if (signerInfoAttribute != null && signerInfoAttribute.Values.Count != 0)
        {
            byte[] raw = signerInfoAttribute.Raw;
            if (raw.Length == 0)
                return null;

            // Requires the context-specific class bit. The builder tag is 0x10000 plus the low
            // five tag bits: first byte 0x80 gives 0x10000 ([0]), 0x81 gives 0x10001 ([1]).
            if ((raw[0] & 0x80) == 0)
                return null;

            SubjectIdentifierBuilder identifier = new SubjectIdentifierBuilder(0x10000 + (raw[0] & 0x1F));
            Asn1DecodingStream.Decode(identifier.GetNode(), signerInfoAttribute.Raw);
            return identifier.ToSubjectIdentifier();
        }

        CryptographicAttributeNode receiptRequestAttribute = this.authenticatedAttributes[StringLookup.GetString(72338)];

        if (receiptRequestAttribute == null || receiptRequestAttribute.Values.Count == 0)
            return null;

        IssuerAndSerialNumber2 issuerAndSerialNumber = new IssuerAndSerialNumber2();
        Asn1DecodingStream.Decode(issuerAndSerialNumber, receiptRequestAttribute.Raw);

        return new SubjectIdentifier(issuerAndSerialNumber);
    }

    private ExtensionCollection2 ReadSupportedAlgorithms(bool signed)
    {
        // Missing or empty attribute yields an empty list. A signed entry's list is made
        // read-only, so it cannot diverge from what was signed.
        CryptographicAttributeNode capabilitiesAttribute = this.authenticatedAttributes[StringLookup.GetString(72387)];

        ExtensionCollection2 result;
        if (capabilitiesAttribute == null || capabilitiesAttribute.Values.Count == 0)
        {
            result = new ExtensionCollection2();
        }
        else
        {
            result = new ExtensionCollection2();
            Asn1DecodingStream.Decode(result, capabilitiesAttribute.Raw);
        }

        if (signed)
            result.SetReadOnly();

        return result;
    }

    private ObjectIdentifier ReadContentType()
    {
        // Returns null when no content-type attribute exists.
        CryptographicAttributeNode contentTypeAttribute = this.authenticatedAttributes[StringLookup.GetString(72194)];
        if (contentTypeAttribute == null || contentTypeAttribute.Values.Count == 0)
            return null;

        return Asn1Oid.Decode(contentTypeAttribute.Raw).Oid;
    }

    private byte[] ReadMessageDigest()
    {
        // Returns null when no message-digest attribute exists.
        CryptographicAttributeNode messageDigestAttribute = this.authenticatedAttributes[StringLookup.GetString(72237)];
        if (messageDigestAttribute == null || messageDigestAttribute.Values.Count == 0)
            return null;

        return OctetStringValue.Decode(messageDigestAttribute.Raw).Content;
    }

    #endregion

    #region IAsn1Node implementation

    void IAsn1Node.WriteTag(Asn1Type parentType, bool isImplicit, int tagNumber)
    {
        // Checks that this node is read as a SEQUENCE in the context its parent gives.
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, parentType, isImplicit);
    }

    /// <summary>
    /// Returns the node that should receive each decoded child. Numbers below 0x10000 follow the
    /// untagged children in order, with 0 the version. 0x10000 + n is a context-tagged [n] child.
    /// Unknown children get null.
    /// </summary>
    IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool implicitTag, int tagNumber)
    {
        if (tagNumber == 0)
        {
            this.data = new IntegerValue();
            return this.data;
        }

        // The version must be decoded first, since it decides the mapping. A missing version
        // counts as 0 and is rejected below.
        int version = (this.data == null) ? 0 : this.data.ToInt32();

        // Version 1 carries an untagged issuer-and-serial identifier, so the untagged positions
        // shift by one compared with version 3.
        if (version == 1)
        {
            switch (tagNumber)
            {
                case 1:
                    this.signerIdentifier = new SubjectIdentifier(SubjectIdentifierType.IssuerAndSerialNumber);
                    return this.signerIdentifier.ToAsn1Node();
                case 2:
                    this.digestAlgorithm = new AlgorithmIdentifier();
                    return this.digestAlgorithm;
                case 0x10000:
                    this.extendedInfo = new ContentNode();
                    return this.extendedInfo;
                case 3:
                    this.signatureAlgorithm = new AlgorithmIdentifier();
                    return this.signatureAlgorithm;
                case 4:
                    this.signature = new OctetStringValue();
                    return this.signature;
                case 0x10001:
                    // Unsigned attributes decode into the existing collection through a [1] SET
                    // wrapper, the same shape Accept writes.
                    return new Asn1TaggedNode(this.unauthenticatedAttributes, 1, Asn1Type.Set);
                default:
                    return null;
            }
        }

        // Only versions 1 and 3 are accepted.
        if (version != 3)
            throw new CryptographicException(StringLookup.GetString(72381));

        switch (tagNumber)
        {
            case 1:
                this.digestAlgorithm = new AlgorithmIdentifier();
                return this.digestAlgorithm;
            case 2:
                this.signatureAlgorithm = new AlgorithmIdentifier();
                return this.signatureAlgorithm;
            case 3:
                this.signature = new OctetStringValue();
                return this.signature;
            case 0x10000:
                // In version 3 the subject key identifier is itself tagged [0]. The first [0]
                // child is taken as the identifier, and a later [0] child holds the signed
                // attributes.
                if (this.signerIdentifier == null)
                {
                    this.signerIdentifier = new SubjectIdentifier(SubjectIdentifierType.SubjectKeyIdentifier);
                    return this.signerIdentifier.ToAsn1Node();
                }
                this.extendedInfo = new ContentNode();
                return this.extendedInfo;
            case 0x10001:
                return new Asn1TaggedNode(this.unauthenticatedAttributes, 1, Asn1Type.Set);
            default:
                return null;
        }
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int length)
    {
    }

    void IAsn1Node.Close2()
    {
        // Identifier, digest algorithm, signature algorithm and signature value are all required.
        // Missing any of them aborts decoding.
        if (this.signerIdentifier == null)
        {
            throw new CryptographicException(StringLookup.GetString(72526));
        }

        if (this.digestAlgorithm == null)
        {
            throw new CryptographicException(StringLookup.GetString(72558));
        }

        if (this.signatureAlgorithm == null)
        {
            throw new CryptographicException(StringLookup.GetString(72452));
        }

        if (this.signature == null)
        {
            throw new CryptographicException(StringLookup.GetString(72663));
        }

        bool signed;
        // An empty signature value is how Accept writes an unsigned entry, so it is read back as
        // unsigned and stays editable.
        if (this.signature.Content.Length == 0)
        {
            this.signature = null;
            signed = false;
        }
        else
        {
            signed = true;
        }

        // Must run before extendedInfo is dropped, because the attributes are decoded from those
        // raw bytes.
        this.authenticatedAttributes = this.ReadSignedAttributes(signed);

        if (!signed)
            this.extendedInfo = null;

        // These readers all work on authenticatedAttributes, so they must follow its
        // reconstruction.
        this.signingTime = this.ReadSigningTime();
        this.countersigner = this.ReadCountersigner();
        this.supportedAlgorithms = this.ReadSupportedAlgorithms(signed);
    }

    /// <summary>
    /// Writes the fields in the same order AddChild expects. A signed entry writes its stored
    /// attribute bytes unchanged as [0], so the signature still matches. An unsigned entry
    /// regenerates and writes the live collection.
    /// </summary>
    void IAsn1Node.Accept(DerWriter writer)
    {
        writer.EnterDepth();
        ArrayList nodes = new ArrayList();

        nodes.Add(this.data);
        nodes.Add(this.signerIdentifier.ToAsn1Node());
        nodes.Add(this.digestAlgorithm);

        if (this.signature != null)
        {
            if (this.extendedInfo != null)
            {
                nodes.Add(new Asn1TaggedNode(this.extendedInfo, 0, Asn1Type.Set));
            }
        }
        else
        {
            // Unsigned entries refresh the optional attributes on each encode, so signing time,
            // capabilities and originator changes appear in the output.
            this.UpdateSignedAttributes(SignOptions.None);
            nodes.Add(new Asn1TaggedNode(this.authenticatedAttributes, 0, Asn1Type.Set));
        }

        nodes.Add(this.signatureAlgorithm);

        if (this.signature != null)
        {
            nodes.Add(this.signature);
        }
        else
        {
            // Stands in for the missing signature. Close2 turns this empty value back into an
            // unsigned entry.
            nodes.Add(new OctetStringValue(new byte[0]));
        }

        // The [1] unsigned-attribute set is omitted entirely when empty.
        if (this.unauthenticatedAttributes.Count > 0)
        {
            nodes.Add(new Asn1TaggedNode(this.unauthenticatedAttributes, 1, Asn1Type.Set));
        }

        writer.WriteSequenceItems((IAsn1Node[])nodes.ToArray(typeof(IAsn1Node)));
        writer.ExitDepth();
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Used for decoding and cloning. Only the unsigned-attribute collection is created here;
    /// AddChild, Close2 or Clone fill in everything else.
    /// </summary>
    internal SignerInfo()
    {
        this.unauthenticatedAttributes = new CryptographicAttributeCollection();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SignerInfo"/> class using the specified certificate.
    /// </summary>
    /// <param name="certificate"> An <see cref="Certificate"/> object used to reference the signer.</param>
    /// <exception cref="ArgumentNullException">
    ///    <paramref name="certificate"/> is null.
    /// </exception>
    public SignerInfo(Certificate certificate)
      : this(certificate, SubjectIdentifierType.IssuerAndSerialNumber, SignatureHashAlgorithm.SHA1)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SignerInfo"/> class using the specified certificate and
    ///  <see cref="SubjectIdentifierType"/>.
    /// </summary>
    /// <param name="certificate"> An <see cref="Certificate"/> object used to reference the signer.</param>
    /// <param name="signerIdentifierType">
    ///  One of the <see cref="SubjectIdentifierType"/> values that specify the signer's identifier.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///    <paramref name="certificate"/> is null.
    /// </exception>
    public SignerInfo(Certificate certificate, SubjectIdentifierType signerIdentifierType)
      : this(certificate, signerIdentifierType, SignatureHashAlgorithm.SHA1)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SignerInfo"/> class using the specified certificate,
    ///  <see cref="SubjectIdentifierType"/> and hash algorithm.
    /// </summary>
    /// <param name="certificate"> An <see cref="Certificate"/> object used to reference the signer.</param>
    /// <param name="signerIdentifierType">
    ///  One of the <see cref="SubjectIdentifierType"/> values that specify the signer's identifier.
    /// </param>
    ///  <param name="hashAlgorithm">
    ///    The hash algorithm used to create the message digest.
    ///  </param>
    /// <exception cref="ArgumentNullException">
    ///    <paramref name="certificate"/> is null.
    /// </exception>
    public SignerInfo(Certificate certificate, SubjectIdentifierType signerIdentifierType, SignatureHashAlgorithm hashAlgorithm)
      : this(certificate, SignatureParameters.Create(hashAlgorithm, StringLookup.GetString(72692)), signerIdentifierType)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SignerInfo"/> class using the specified certificate and
    ///  signature parameters.
    /// </summary>
    /// <param name="certificate"> An <see cref="Certificate"/> object used to reference the signer.</param>
    /// <param name="signatureParameters">
    ///    An <see cref="SignatureParameters"/> object that specifies the signature parameters.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///    <paramref name="certificate"/> is null.
    /// </exception>
    public SignerInfo(Certificate certificate, SignatureParameters signatureParameters)
      : this(certificate, signatureParameters, SubjectIdentifierType.SubjectKeyIdentifier)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SignerInfo"/> class using the specified certificate,
    ///  signature parameters and <see cref="SubjectIdentifierType"/>.
    /// </summary>
    /// <param name="certificate"> An <see cref="Certificate"/> object used to reference the signer.</param>
    /// <param name="signatureParameters">
    ///    An <see cref="SignatureParameters"/> object that specifies the signature parameters.
    /// </param>
    ///   <param name="signerIdentifierType">
    ///   One of the <see cref="SubjectIdentifierType"/> values that specify the signer's identifier.
    ///  </param>
    /// <exception cref="ArgumentNullException">
    ///    <paramref name="certificate"/> is null.
    /// </exception>
    public SignerInfo(Certificate certificate, SignatureParameters signatureParameters, SubjectIdentifierType signerIdentifierType)
    {
        if (certificate == null)
            throw new ArgumentNullException(StringLookup.GetString(72676));

        AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId = AlgorithmNames.ToAsymmetricKeyAlgorithm(certificate.KeyAlgorithm);
        int keySize = certificate.GetKeySize();
        SignatureFormat signatureFormat;
        HashingAlgorithmId hashingAlgorithmId;
        SignatureSpec signatureSpec;
        // Resolves possibly null or partial parameters into a signature format, hash and padding
        // spec, using the certificate's key algorithm and size.
        SignatureParameters.Resolve(signatureParameters, asymmetricKeyAlgorithmId, keySize, out signatureFormat, out hashingAlgorithmId, out signatureSpec);

        SignaturePaddingScheme signatureKeyType = signatureSpec.KeyType;

        switch (signatureFormat)
        {
            case default(SignatureFormat):
            case SignatureFormat.Pkcs:

                this.digestAlgorithm = AlgorithmIdentifier.ForHashAlgorithm(hashingAlgorithmId);

                if (this.digestAlgorithm == null)
                {
                    throw new CryptographicException(StringLookup.GetString(72616));
                }

                // RSA with PKCS#1 padding maps each hash to its own signature identifier with NULL
                // parameters, except that SHA-1, MD4 and MD5 share one identifier. PSS encodes its
                // parameters from the spec. DSA requires SHA-1 with default padding and has no
                // parameters. Other key algorithms throw.
                switch (certificate.KeyAlgorithm)
                {
                    case KeyAlgorithm.RSA:
                        switch (signatureKeyType)
                        {
                            case SignaturePaddingScheme.Pkcs1:
                                switch (hashingAlgorithmId)
                                {
                                    case HashingAlgorithmId.SHA1:
                                    case HashingAlgorithmId.MD4:
                                    case HashingAlgorithmId.MD5:
                                        this.signatureAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(11644)), new NullValue().EncodeToBytes());
                                        break;
                                    case HashingAlgorithmId.SHA224:
                                        this.signatureAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(82115)), new NullValue().EncodeToBytes());
                                        break;
                                    case HashingAlgorithmId.SHA256:
                                        this.signatureAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(82157)), new NullValue().EncodeToBytes());
                                        break;
                                    case HashingAlgorithmId.SHA384:
                                        this.signatureAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(82071)), new NullValue().EncodeToBytes());
                                        break;
                                    case HashingAlgorithmId.SHA512:
                                        this.signatureAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(82049)), new NullValue().EncodeToBytes());
                                        break;
                                    default:
                                        throw new CryptographicException(StringLookup.GetString(123978));
                                }
                                break;
                            case SignaturePaddingScheme.Pss:
                                {
                                    PssParametersNode pssParameters = new PssParametersNode(signatureSpec);
                                    this.signatureAlgorithm = new AlgorithmIdentifier((ObjectIdentifier)StringLookup.GetString(57777), DerWriter.Encode(pssParameters));
                                    break;
                                }
                            default:
                                throw new CryptographicException(StringLookup.GetString(124004));
                        }

                        break;
                    case KeyAlgorithm.DSA:

                        if (hashingAlgorithmId != HashingAlgorithmId.SHA1)
                        {
                            throw new CryptographicException(StringLookup.GetString(123904));
                        }

                        if (signatureKeyType != SignaturePaddingScheme.Default)
                        {
                            throw new CryptographicException(StringLookup.GetString(124122));
                        }

                        this.signatureAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(82091)));
                        break;
                    default:
                        throw new CryptographicException(StringLookup.GetString(70317));
                }

                // Signing needs the private key, so a certificate without one is rejected here
                // rather than at Sign time.
                if (!certificate.HasPrivateKey())
                    throw new CryptographicException(StringLookup.GetString(124150));

                int version;
                // The identifier type fixes the version: issuer-and-serial gives 1 and subject key
                // identifier gives 3. AddChild relies on this pairing when decoding.
                switch (signerIdentifierType)
                {
                    case SubjectIdentifierType.IssuerAndSerialNumber:
                        version = 1;
                        break;
                    case SubjectIdentifierType.SubjectKeyIdentifier:
                        version = 3;
                        break;
                    default:
                        throw new ArgumentException(StringLookup.GetString(70378), StringLookup.GetString(124093));
                }

                this.data = new IntegerValue(version);
                this.signerIdentifier = new SubjectIdentifier(certificate, signerIdentifierType);
                // Builds the chain with the current or default validator. Its first element is the
                // certificate that signs and is checked for usage.
                this.certificateChain = CertificateValidator.GetCurrentOrDefault().BuildChain(certificate);
                break;
            default:
                throw new CryptographicException(StringLookup.GetString(72594));
        }

        // Null parameters count as silent. SignInternal combines this value with the owner's
        // setting.
        this.silent = (signatureParameters == null) || signatureParameters.Silent;
        this.authenticatedAttributes = new CryptographicAttributeCollection();
        this.unauthenticatedAttributes = new CryptographicAttributeCollection();

        // Starts with the "no signing time" sentinel, so signing stamps the current time unless
        // the caller sets one.
        this.signingTime = new DateTime(1970, 1, 1);
        this.countersigner = null;
        // Default capabilities list of nine algorithm identifiers. It stays editable until signing
        // or an encode makes it read-only.
        this.supportedAlgorithms = new ExtensionCollection2();
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(11692))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(82285))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(82198))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(82238))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(83625))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(83818))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(83769))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(83923))));
        this.supportedAlgorithms.Add(new Extension(new ObjectIdentifier(StringLookup.GetString(124072))));
    }

    /// <summary>
    /// Creates a copy attached to the given owner without going through SetSignedData. Version,
    /// identifier, algorithms, signature and chain are shared references. A copy with stored
    /// signed-attribute bytes shares the frozen attribute views.
    /// </summary>
    internal SignerInfo Clone(SignedData signedData)
    {
        SignerInfo result = new SignerInfo();
        result.data = this.data;
        result.signerIdentifier = this.signerIdentifier;
        result.digestAlgorithm = this.digestAlgorithm;
        result.signatureAlgorithm = this.signatureAlgorithm;
        result.signature = this.signature;

        if (this.extendedInfo != null)
        {
            result.extendedInfo = this.extendedInfo;
            result.authenticatedAttributes = this.authenticatedAttributes;
            result.signingTime = this.signingTime;
            result.countersigner = this.countersigner;
            result.supportedAlgorithms = this.supportedAlgorithms;
        }
        else
        {
            // Without stored attribute bytes, the attributes and capabilities are cloned node by
            // node, so editing the copy does not affect this entry.
            result.authenticatedAttributes = new CryptographicAttributeCollection();
            foreach (CryptographicAttributeNode node in this.authenticatedAttributes)
            {
                result.authenticatedAttributes.Add(node.Clone());
            }

            result.signingTime = this.signingTime;
            result.countersigner = this.countersigner;

            result.supportedAlgorithms = new ExtensionCollection2();
            foreach (Extension extension in this.supportedAlgorithms)
            {
                result.supportedAlgorithms.Add(extension.Clone());
            }
        }

        // Unsigned attributes are always cloned, since they remain editable after signing.
        foreach (CryptographicAttributeNode node in this.unauthenticatedAttributes)
        {
            result.unauthenticatedAttributes.Add(node.Clone());
        }

        result.certificateChain = this.certificateChain;
        result.owner = signedData;

        return result;
    }

    #endregion
}

#endregion
