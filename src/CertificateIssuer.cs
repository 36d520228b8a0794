/*
 * Builds X.509 certificates and certificate revocation lists with Rebex types. Each public Issue
 * method checks its arguments, then builds a CmsSigner from either an issuer certificate or a
 * subject key, and picks an issuer name and two optional byte values. CreateCertificate takes
 * these, merges the caller's extensions with generated ones, DER-encodes the certificate structure
 * and parses the bytes back into a Certificate. Issuer-signed certificates go through
 * IssueFromCertificate. Certificates signed by their own key go through IssueFromKey, where the
 * subject name is also the issuer name. IssueRevocationList is separate and only checks the update
 * window before building the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;

class CertificateIssuer
{
    /// <summary>
    /// Shared guard for the two public-key overloads. The KeyAlgorithm check runs last, so a null
    /// argument is reported as ArgumentNullException before any InvalidOperationException.
    /// </summary>
    static void ValidateIssueArguments(Certificate issuerCert, PublicKeyInfo certPublicKeyInfo, CertificateOptions certInfo)
    {
        if (issuerCert == null)
            throw new ArgumentNullException("issuerCert");
        if (certPublicKeyInfo == null)
            throw new ArgumentNullException("certPublicKeyInfo");
        if (certInfo == null)
            throw new ArgumentNullException("certInfo");
        if (certPublicKeyInfo.KeyAlgorithm == null)
            throw new InvalidOperationException("PublicKeyInfo.KeyAlgorithm is not set to valid public signing key algorithm");
    }

    public static Certificate IssueForPublicKey(Certificate issuerCert, CertificateOptions certInfo, PublicKeyInfo certPublicKeyInfo)
    {
        ValidateIssueArguments(issuerCert, certPublicKeyInfo, certInfo);
        // The hash comes from certInfo.HashAlgorithm. GetSignatureHashAlgorithm yields null when
        // that is left at its default, and the null goes straight to CmsSigner.
        return IssueFromCertificate(issuerCert, certInfo, certPublicKeyInfo, certInfo.GetSignatureHashAlgorithm());
    }

    static Certificate IssueFromCertificate(Certificate issuerCert, CertificateOptions certInfo, PublicKeyInfo certPublicKeyInfo, SignatureHashAlgorithm? signatureHashAlgorithm)
    {
        // The signer is built from the issuer certificate, while the new certificate carries
        // certPublicKeyInfo as its subject key.
        CmsSigner signer = new CmsSigner(issuerCert, signatureHashAlgorithm);

        DistinguishedName issuer = issuerCert.GetSubject();
        byte[] authorityKeyIdentifier = issuerCert.GetKeyIdentifier();
        if (authorityKeyIdentifier != null && authorityKeyIdentifier.Length == 0)
            authorityKeyIdentifier = null;

        byte[] extensionValue;
        // Precedence for the last CreateCertificate argument: if certInfo has any IP address
        // entries, their DER encoding is used. Otherwise the issuer's SubjectKeyIdentifier
        // extension value is copied raw when present and non-empty. Otherwise it is null and
        // nothing is added.
        if (certInfo == null)
            extensionValue = null;
        else if (certInfo.IpAddresses.Count != 0)
            extensionValue = DerWriter.Encode(certInfo.IpAddresses);
        else
        {
            CertificateExtension issuerExtension = issuerCert.Extensions[CertificateExtension.SubjectKeyIdentifierOid];
            if (issuerExtension != null && issuerExtension.Value.Length > 0)
                extensionValue = issuerExtension.Value;
            else
                extensionValue = null;
        }

        // Using the issuer's subject as the issuer name makes the new certificate name issuerCert
        // as its issuer.
        return CreateCertificate(signer, certPublicKeyInfo, issuer, certInfo, authorityKeyIdentifier, extensionValue);
    }

    public static Certificate IssueForPrivateKey(CertificateOptions certInfo, PrivateKeyInfo subjectPrivateKey)
    {
        if (certInfo == null)
            throw new ArgumentNullException("certInfo");
        if (subjectPrivateKey == null)
            throw new ArgumentNullException("subjectPrivateKey");

        // The hash is resolved before any key work, so an unmapped certInfo.HashAlgorithm throws
        // before the private key is imported.
        SignatureHashAlgorithm? alg = certInfo.GetSignatureHashAlgorithm();
        // The helper is disposed only after IssueFromKey returns, so the key stays available for
        // the whole build.
        using (DiffieHellmanHelper subjectKey = new DiffieHellmanHelper())
        {
            subjectKey.ImportPrivateKeyInfo(subjectPrivateKey);
            return IssueFromKey(subjectKey, certInfo, alg);
        }
    }

    static Certificate IssueFromKey(DiffieHellmanHelper subjectKey, CertificateOptions certInfo, SignatureHashAlgorithm? signatureHashAlgorithm)
    {
        CmsSigner signer = new CmsSigner(subjectKey, signatureHashAlgorithm);
        // The public half of the same key that signs becomes the subject key, so the certificate
        // is signed by its own key.
        PublicKeyInfo publicKeyInfo = subjectKey.ExportPublicKeyInfo();

        // Issuer name equals subject name. CreateCertificate still rejects a null SubjectName,
        // which is the state when it was never assigned.
        DistinguishedName issuer = certInfo.SubjectName;
        byte[] authorityKeyIdentifier;
        // Unlike IssueFromCertificate, nothing else is tried when the IP address list is empty;
        // the value stays null.
        if (certInfo.IpAddresses.Count > 0)
            authorityKeyIdentifier = DerWriter.Encode(certInfo.IpAddresses);
        else
            authorityKeyIdentifier = null;

        return CreateCertificate(signer, publicKeyInfo, issuer, certInfo, null, authorityKeyIdentifier);
    }

    /// <summary>
    /// Creates a certificate issued from issuing certificate and subject public key.
    /// </summary>
    /// <param name="issuerCert">Issuing certificate.</param>
    /// <param name="signatureHashAlgorithm">Signature hash algorithm used for calculating certificate signature.</param>
    /// <param name="certPublicKeyInfo">Subject <see cref="PublicKeyInfo"/>.</param>
    /// <param name="certInfo">Custom certificate info.</param>
    /// <returns>Generated certificate.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="issuerCert"/>, <paramref name="certPublicKeyInfo"/> or <paramref name="certInfo"/> is <b>null</b>.</exception>
    [EditorBrowsable(EditorBrowsableState.Never),
        Browsable(false),
        Obsolete("This overload of Issue method has been deprecated. Please use Issue(Certificate, CertificateInfo, PublicKeyInfo) overload instead.")]
    public static Certificate IssueWithPublicKey(Certificate issuerCert, SignatureHashAlgorithm signatureHashAlgorithm, PublicKeyInfo certPublicKeyInfo, CertificateOptions certInfo)
    {
        ValidateIssueArguments(issuerCert, certPublicKeyInfo, certInfo);
        // Same path as IssueForPublicKey, except that the caller's hash algorithm is used instead
        // of certInfo.HashAlgorithm.
        return IssueFromCertificate(issuerCert, certInfo, certPublicKeyInfo, signatureHashAlgorithm);
    }

    /// <summary>
    /// Creates a self-signed certificate for a newly generated key pair.
    /// </summary>
    /// <param name="algorithm">Key algorithm</param>
    /// <param name="keySize">Key size</param>
    /// <param name="signatureHashAlgorithm">Signature hash algorithm (must be SHA-512 for Ed25519)</param>
    /// <param name="certInfo">Custom certificate info.</param>
    /// <param name="privateKey">Private key associated with certificate.</param>
    /// <returns>Generated certificate.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="certInfo"/> is <b>null</b>.</exception>
    [EditorBrowsable(EditorBrowsableState.Never),
        Browsable(false),
        Obsolete("This overload of Issue method has been deprecated. Please use Issue(CertificateInfo, PrivateKeyInfo) overload instead.")]
    public static Certificate IssueWithGeneratedKey(KeyAlgorithm algorithm, int keySize, SignatureHashAlgorithm signatureHashAlgorithm, CertificateOptions certInfo, out PrivateKeyInfo privateKey)
    {
        if (certInfo == null)
            throw new ArgumentNullException("certInfo");

        // The generated key lives only inside this block. Its private part is exported below,
        // before disposal, so the caller keeps it through the out parameter.
        using (DiffieHellmanHelper subjectKey = new DiffieHellmanHelper())
        {
            switch (algorithm)
            {
                case KeyAlgorithm.RSA:
                    subjectKey.GenerateKeyBySize(AsymmetricKeyAlgorithmId.RSA, keySize);
                    break;
                case KeyAlgorithm.DSA:
                    subjectKey.GenerateKeyBySize(AsymmetricKeyAlgorithmId.DSA, keySize);
                    break;
                case KeyAlgorithm.ECDsa:
                    {
                        string curveName;
                        // For ECDsa the curve follows the hash. For example, SHA384 gives P-384
                        // and SHA512 gives P-521, while SHA224 and SHA256 both give P-256. Any
                        // other hash throws before a key is generated.
                        switch (signatureHashAlgorithm)
                        {
                            case SignatureHashAlgorithm.SHA224:
                                curveName = "P-256";
                                break;
                            case SignatureHashAlgorithm.SHA256:
                                curveName = "P-256";
                                break;
                            case SignatureHashAlgorithm.SHA384:
                                curveName = "P-384";
                                break;
                            case SignatureHashAlgorithm.SHA512:
                                curveName = "P-521";
                                break;
                            default:
                                throw new InvalidOperationException("Unable to determine EC key curve based on certInfo.SignatureHashAlgorithm");
                        }
                        subjectKey.GenerateKeyImpl(AsymmetricKeyAlgorithmId.ECDsa, curveName, keySize);
                        break;
                    }
                case KeyAlgorithm.ED25519:
                    // Ed25519 is accepted only together with SHA512; every other hash throws.
                    if (signatureHashAlgorithm != SignatureHashAlgorithm.SHA512)
                        throw new InvalidOperationException("Unable to determine EC key curve based on certInfo.SignatureHashAlgorithm");

                    subjectKey.GenerateKeyImpl(AsymmetricKeyAlgorithmId.EdDsa, "Ed25519", keySize);
                    break;
                default:
                    // Any enum value not handled above, including ones cast from arbitrary
                    // integers, ends here.
                    throw ExceptionFactory.ArgumentOutOfRange("algorithm", algorithm, "Unrecognized key algorithm value was detected");
            }

            privateKey = subjectKey.ExportPrivateKeyInfo();
            // Issues with the explicit signatureHashAlgorithm; certInfo.HashAlgorithm is not
            // consulted on this path.
            return IssueFromKey(subjectKey, certInfo, signatureHashAlgorithm);
        }
    }

    /// <summary>
    /// Shared builder for both issue paths. When n is non-null it is wrapped in OctetStringNode2
    /// and stored under OID 2.5.29.28. When o is non-null it is stored unchanged as the
    /// AuthorityKeyIdentifier extension value.
    /// </summary>
    static Certificate CreateCertificate(CmsSigner signingAlg, PublicKeyInfo publicKeyInfo, DistinguishedName issuerName, CertificateOptions certInfo, byte[] n, byte[] o)
    {
        if (signingAlg == null)
            throw new ArgumentNullException("signingAlg");
        if (publicKeyInfo == null)
            throw new ArgumentNullException("publicKeyInfo");
        if (issuerName == null)
            throw new ArgumentNullException("issuerName");
        if (certInfo == null)
            throw new ArgumentNullException("certInfo");

        byte[] publicKeyInfoBytes = DerWriter.Encode(publicKeyInfo);
        // The subject key identifier is the SHA-1 hash of the DER-encoded PublicKeyInfo, so two
        // certificates for the same public key get the same identifier.
        byte[] keyIdentifier = HashComputer2.ComputeHash(HashingAlgorithmId.SHA1, publicKeyInfoBytes);
        // GetSerialNumber and GetPurposes return clones, so later changes to certInfo do not
        // affect the values read here.
        byte[] serial = certInfo.GetSerialNumber();
        DistinguishedName subjectName = certInfo.SubjectName;
        KeyUses keyUsage = certInfo.KeyUsage;
        string[] extendedKeyUsageOids = certInfo.GetPurposes();
        DateTime notBefore = certInfo.NotBefore;
        DateTime notAfter = certInfo.NotAfter;

        // Caller extensions are copied into a fresh collection first. Later SetExtension calls
        // therefore replace or append entries in this copy and leave certInfo.Extensions
        // unchanged.
        CertificateExtensionCollection extensions = new CertificateExtensionCollection();
        using (IEnumerator<CertificateExtension> enumerator = certInfo.Extensions.GetItemEnumerator())
        {
            while (enumerator.MoveNext())
                extensions.Add(enumerator.Current);
        }

        String url = certInfo.EmailAddress;
        String[] names = certInfo.GetAlternativeNames();

        // if needed, validate the parameters

        if (serial == null)
            throw new System.Security.Cryptography.CryptographicException("m.Serial is required");
        // A serial number and a subject name must both have been set on certInfo; neither has a
        // default.
        if (subjectName == null)
            throw new System.Security.Cryptography.CryptographicException("m.SubjectName is required");
        // Equal times are rejected as well. With default options NotAfter is NotBefore plus one
        // year, which passes.
        if (notAfter <= notBefore)
            throw new CertificateException("m.NotAfter must greater than m.NotBefore.");

        // add mandatory extensions

        // Key Usage
        extensions.Add(CertificateExtension.CreateKeyUsage(keyUsage));

        if ((keyUsage & KeyUses.KeyCertSign) != 0)
            SetExtension(extensions, new CertificateExtension(new ObjectIdentifier("2.5.29.19"), true, new byte[] { 0x30, 0x03, 0x01, 0x01, 0xFF }));

        // Every certificate gets the computed subject key identifier; SetExtension replaces any
        // entry with an equal Oid.
        SetExtension(extensions, new CertificateExtension(
            new ObjectIdentifier(CertificateExtension.SubjectKeyIdentifierOid),
            false,
            new OctetStringValue(keyIdentifier).EncodeToBytes()));


        // Extended key usage
        if (extendedKeyUsageOids != null && extendedKeyUsageOids.Length > 0)
        {
            // Each purpose string is parsed as an OID, and the extension is emitted only when at
            // least one purpose was set.
            AttributeTypeCollection oids = new AttributeTypeCollection();
            foreach (string s in extendedKeyUsageOids)
            {
                oids.Add(new Asn1Oid(s));
            }

            SetExtension(extensions, new CertificateExtension(
                new ObjectIdentifier("2.5.29.37"),
                false,
                DerWriter.Encode(oids)));
        }

        // Subject Alternative Names
        GeneralNameCollection names2 = new GeneralNameCollection();

        // The email address becomes an RFC 822 name and is listed ahead of the alternative names.
        if (url != null)
            names2.AddTextName(url, GeneralNameKind.Rfc822Name);

        if (names != null)
        {
            foreach (string name in names)
            {
                if (!IPAddress.TryParse(name, out IPAddress ipAddress))
                    ipAddress = null;

                if (ipAddress != null)
                    names2.AddIPAddress(ipAddress);
                else
                    names2.AddTextName(name, GeneralNameKind.DnsName);
            }
        }

        // The alternative name extension is added only when the email address or at least one
        // alternative name was collected.
        if (names2.Count > 0)
        {
            SetExtension(extensions, new CertificateExtension(
                new ObjectIdentifier("2.5.29.17"),
                false,
                DerWriter.Encode(names2)));
        }

        if (n != null)
        {
            SetExtension(extensions, new CertificateExtension(
                new ObjectIdentifier("2.5.29.28"),
                false,
                DerWriter.Encode(new OctetStringNode2(n))));
        }

        // o is used as the extension value without further encoding, so callers pass bytes that
        // are already encoded.
        if (o != null)
            SetExtension(extensions, new CertificateExtension(new ObjectIdentifier(CertificateExtension.AuthorityKeyIdentifierOid), false, o));

        // build

        Certificate cert;

        // SignedCertificate receives the signer together with every field. Writing it through
        // DerWriter yields the raw certificate bytes.
        SignedCertificate tbsCrt = new SignedCertificate(
            signingAlg,
            issuerName,
            serial,
            subjectName,
            publicKeyInfo,
            extensions,
            notBefore,
            notAfter);

        using (MemoryStream ms = new MemoryStream())
        {
            DerWriter asn1w = new DerWriter(ms);
            asn1w.EnterDepth();
            asn1w.WriteNode(tbsCrt);
            asn1w.ExitDepth();
            // The writer releases the stream before ms.ToArray, so it has finished with the stream
            // before its bytes are read.
            asn1w.ReleaseStream();

            byte[] rawCert = ms.ToArray();
            // The returned Certificate is parsed from exactly the bytes that were encoded.
            cert = new Certificate(rawCert);
        }

        return cert;
    }

    /// <summary>
    /// Creates a certificate revocation list.
    /// </summary>
    /// <param name="issuerCert">Issuing certificate</param>
    /// <param name="signatureHashAlgorithm">Signature hash algorithm used for calculating certificate signature.</param>
    /// <param name="crlInfo">Custom CRL info.</param>
    /// <param name="revokedCertificates">Revoked certificates.</param>
    /// <returns>Generated certificate revocation list.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="issuerCert"/>, <paramref name="crlInfo"/> or <paramref name="revokedCertificates"/> is <b>null</b>.</exception>
    public static CertificateRevocationList IssueRevocationList(Certificate issuerCert, SignatureHashAlgorithm signatureHashAlgorithm, RevocationListOptions crlInfo, IEnumerable revokedCertificates)
    {
        if (issuerCert == null)
            throw new ArgumentNullException("issuerCert");
        if (crlInfo == null)
            throw new ArgumentNullException("crlInfo");
        if (revokedCertificates == null)
            throw new ArgumentNullException("revokedCertificates");

        // Unlike the certificate paths, the hash algorithm here is always given explicitly.
        CmsSigner signingAlg = new CmsSigner(issuerCert, signatureHashAlgorithm);

        var thisUpdate = crlInfo.ThisUpdate;
        var nextUpdate = crlInfo.NextUpdate;

        // Equal times are rejected. With default options NextUpdate is ThisUpdate plus seven days,
        // which passes.
        if (nextUpdate <= thisUpdate)
            throw new CertificateException("m.NextUpdate must greater than m.ThisUpdate");

        // revokedCertificates is passed on as an untyped IEnumerable; CertificateRevocationList
        // interprets its elements.
        return new CertificateRevocationList(
            signingAlg,
            issuerCert,
            thisUpdate,
            nextUpdate,
            revokedCertificates);
    }

    /// <summary>
    /// Replaces the first entry whose Oid equals the new one's, keeping its position, or appends
    /// when none matches. As a result, this method itself never adds an OID that is already
    /// present. Assigning by index goes through the Asn1Collection cast.
    /// </summary>
    static void SetExtension(CertificateExtensionCollection extensions, CertificateExtension extension)
    {
        for (int i = 0; i < extensions.Count; i++)
        {
            if (extensions[i].Oid == extension.Oid)
            {
                ((Asn1Collection<CertificateExtension>)extensions)[i] = extension;
                return;
            }
        }

        extensions.Add(extension);
    }
}
