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
    /// Parameter names in the exceptions follow the public meaning (issuer, subject key, options),
    /// not the short names.
    /// </summary>
    static void ValidateIssueArguments(Certificate a, PublicKeyInfo b, CertificateOptions i)
    {
        if (a == null)
            throw new ArgumentNullException("issuerCert");
        if (b == null)
            throw new ArgumentNullException("certPublicKeyInfo");
        if (i == null)
            throw new ArgumentNullException("certInfo");
        if (b.KeyAlgorithm == null)
            throw new InvalidOperationException("PublicKeyInfo.KeyAlgorithm is not set to valid public signing key algorithm");
    }

    public static Certificate IssueForPublicKey(Certificate a, CertificateOptions b, PublicKeyInfo i)
    {
        // Argument order differs from the call: the public key goes second to the validator.
        ValidateIssueArguments(a, i, b);
        return IssueFromCertificate(a, b, i, b.GetSignatureHashAlgorithm());
    }

    static Certificate IssueFromCertificate(Certificate a, CertificateOptions b, PublicKeyInfo i, SignatureHashAlgorithm? m)
    {
        CmsSigner c = new CmsSigner(a, m);

        DistinguishedName issuer = a.GetSubject();
        byte[] authorityKeyIdentifier = a.GetKeyIdentifier();
        // An empty identifier is treated as absent so that no empty extension gets written.
        if (authorityKeyIdentifier != null && authorityKeyIdentifier.Length == 0)
            authorityKeyIdentifier = null;

        byte[] extensionValue;
        // The IP address list takes precedence; the issuer's subject key identifier is used only
        // when the list is empty.
        if (b == null)
            extensionValue = null;
        else if (b.IpAddresses.Count != 0)
            extensionValue = DerWriter.Encode(b.IpAddresses);
        else
        {
            CertificateExtension issuerExtension = a.Extensions[CertificateExtension.SubjectKeyIdentifierOid];
            if (issuerExtension != null && issuerExtension.Value.Length > 0)
                extensionValue = issuerExtension.Value;
            else
                extensionValue = null;
        }

        return CreateCertificate(c, i, issuer, b, authorityKeyIdentifier, extensionValue);
    }

    public static Certificate IssueForPrivateKey(CertificateOptions a, PrivateKeyInfo b)
    {
        if (a == null)
            throw new ArgumentNullException("certInfo");
        if (b == null)
            throw new ArgumentNullException("subjectPrivateKey");

        SignatureHashAlgorithm? alg = a.GetSignatureHashAlgorithm();
        // The helper holds the subject private key, which both signs and supplies the public key,
        // so the result is self-signed.
        using (DiffieHellmanHelper publicKey = new DiffieHellmanHelper())
        {
            publicKey.ImportPrivateKeyInfo(b);
            return IssueFromKey(publicKey, a, alg);
        }
    }

    static Certificate IssueFromKey(DiffieHellmanHelper a, CertificateOptions b, SignatureHashAlgorithm? i)
    {
        CmsSigner c = new CmsSigner(a, i);
        PublicKeyInfo publicKeyInfo = a.ExportPublicKeyInfo();

        // Self-signed: the subject name is also the issuer name.
        DistinguishedName issuer = b.SubjectName;
        byte[] authorityKeyIdentifier;
        if (b.IpAddresses.Count > 0)
            authorityKeyIdentifier = DerWriter.Encode(b.IpAddresses);
        else
            authorityKeyIdentifier = null;

        return CreateCertificate(c, publicKeyInfo, issuer, b, null, authorityKeyIdentifier);
    }

    /// <summary>
    /// Creates a certificate issued from issuing certificate and subject public key.
    /// </summary>
    /// <param name="a">Issuing certificate.</param>
    /// <param name="b">Signature hash algorithm used for calculating certificate signature.</param>
    /// <param name="i">Subject <see cref="PublicKeyInfo"/>.</param>
    /// <param name="m">Custom certificate info.</param>
    /// <returns>Generated certificate.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="a"/>, <paramref name="i"/> or <paramref name="m"/> is <b>null</b>.</exception>
    [EditorBrowsable(EditorBrowsableState.Never),
        Browsable(false),
        Obsolete("This overload of Issue method has been deprecated. Please use Issue(Certificate, CertificateInfo, PublicKeyInfo) overload instead.")]
    public static Certificate IssueWithPublicKey(Certificate a, SignatureHashAlgorithm b, PublicKeyInfo i, CertificateOptions m)
    {
        ValidateIssueArguments(a, i, m);
        return IssueFromCertificate(a, m, i, b);
    }

    /// <summary>
    /// Creates a self-signed certificate for a newly generated key pair.
    /// </summary>
    /// <param name="a">Key algorithm</param>
    /// <param name="b">Key size</param>
    /// <param name="i">Signature hash algorithm (must be SHA-512 for Ed25519)</param>
    /// <param name="m">Custom certificate info.</param>
    /// <param name="n">Private key associated with certificate.</param>
    /// <returns>Generated certificate.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="m"/> is <b>null</b>.</exception>
    [EditorBrowsable(EditorBrowsableState.Never),
        Browsable(false),
        Obsolete("This overload of Issue method has been deprecated. Please use Issue(CertificateInfo, PrivateKeyInfo) overload instead.")]
    public static Certificate IssueWithGeneratedKey(KeyAlgorithm a, int b, SignatureHashAlgorithm i, CertificateOptions m, out PrivateKeyInfo n)
    {
        if (m == null)
            throw new ArgumentNullException("certInfo");

        using (DiffieHellmanHelper x = new DiffieHellmanHelper())
        {
            switch (a)
            {
                case KeyAlgorithm.RSA:
                    x.GenerateKeyBySize(AsymmetricKeyAlgorithmId.RSA, b);
                    break;
                case KeyAlgorithm.DSA:
                    x.GenerateKeyBySize(AsymmetricKeyAlgorithmId.DSA, b);
                    break;
                case KeyAlgorithm.ECDsa:
                    {
                        string curveName;
                        // SHA-224 shares P-256 with SHA-256; SHA-512 maps to P-521, not to P-512.
                        switch (i)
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
                        x.GenerateKeyImpl(AsymmetricKeyAlgorithmId.ECDsa, curveName, b);
                        break;
                    }
                case KeyAlgorithm.ED25519:
                    // Ed25519 is accepted only together with SHA-512.
                    if (i != SignatureHashAlgorithm.SHA512)
                        throw new InvalidOperationException("Unable to determine EC key curve based on certInfo.SignatureHashAlgorithm");

                    x.GenerateKeyImpl(AsymmetricKeyAlgorithmId.EdDsa, "Ed25519", b);
                    break;
                default:
                    throw ExceptionFactory.ArgumentOutOfRange("algorithm", a, "Unrecognized key algorithm value was detected");
            }

            // The private key is exported before the helper is disposed at the end of the using
            // block.
            n = x.ExportPrivateKeyInfo();
            return IssueFromKey(x, m, i);
        }
    }

    static Certificate CreateCertificate(CmsSigner a, PublicKeyInfo b, DistinguishedName i, CertificateOptions m, byte[] n, byte[] o)
    {
        if (a == null)
            throw new ArgumentNullException("signingAlg");
        if (b == null)
            throw new ArgumentNullException("publicKeyInfo");
        if (i == null)
            throw new ArgumentNullException("issuerName");
        if (m == null)
            throw new ArgumentNullException("certInfo");

        byte[] b2 = DerWriter.Encode(b);
        // Key identifier = SHA-1 over the DER-encoded public key info, so it is always 20 bytes.
        byte[] keyIdentifier = HashComputer2.ComputeHash(HashingAlgorithmId.SHA1, b2);
        byte[] serial = m.GetSerialNumber();
        DistinguishedName subjectName = m.SubjectName;
        KeyUses keyUsage = m.KeyUsage;
        string[] extendedKeyUsageOids = m.GetPurposes();
        DateTime notBefore = m.NotBefore;
        DateTime notAfter = m.NotAfter;

        CertificateExtensionCollection extensions = new CertificateExtensionCollection();
        // Caller-supplied extensions are copied first; SetExtension calls below replace any with
        // the same OID, while the key usage Add does not replace.
        using (IEnumerator<CertificateExtension> enumerator = m.Extensions.GetItemEnumerator())
        {
            while (enumerator.MoveNext())
                extensions.Add(enumerator.Current);
        }

        String url = m.EmailAddress;
        String[] names = m.GetAlternativeNames();

        // if needed, validate the parameters

        if (serial == null)
            throw new System.Security.Cryptography.CryptographicException("m.Serial is required");
        if (subjectName == null)
            throw new System.Security.Cryptography.CryptographicException("m.SubjectName is required");
        // Equal times are rejected as well; the validity period must be at least one tick long.
        if (notAfter <= notBefore)
            throw new CertificateException("m.NotAfter must greater than m.NotBefore.");

        // add mandatory extensions

        // Key Usage
        extensions.Add(CertificateExtension.CreateKeyUsage(keyUsage));

        if ((keyUsage & KeyUses.KeyCertSign) != 0)
            SetExtension(extensions, new CertificateExtension(new ObjectIdentifier("2.5.29.19"), true, new byte[] { 0x30, 0x03, 0x01, 0x01, 0xFF }));

        SetExtension(extensions, new CertificateExtension(
            new ObjectIdentifier(CertificateExtension.SubjectKeyIdentifierOid),
            false,
            new OctetStringValue(keyIdentifier).EncodeToBytes()));


        // Extended key usage
        if (extendedKeyUsageOids != null && extendedKeyUsageOids.Length > 0)
        {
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

        if (url != null)
            names2.AddTextName(url, GeneralNameKind.Rfc822Name);

        if (names != null)
        {
            foreach (string name in names)
            {
                // Each name that parses as an IP address goes in as an IP entry; everything else
                // becomes a DNS name.
                if (!IPAddress.TryParse(name, out IPAddress ipAddress))
                    ipAddress = null;

                if (ipAddress != null)
                    names2.AddIPAddress(ipAddress);
                else
                    names2.AddTextName(name, GeneralNameKind.DnsName);
            }
        }

        // The alternative name extension is written only when at least one e-mail address or name
        // is present.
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

        if (o != null)
            SetExtension(extensions, new CertificateExtension(new ObjectIdentifier(CertificateExtension.AuthorityKeyIdentifierOid), false, o));

        // build

        Certificate cert;

        SignedCertificate tbsCrt = new SignedCertificate(
            a,
            i,
            serial,
            subjectName,
            b,
            extensions,
            notBefore,
            notAfter);

        using (MemoryStream ms = new MemoryStream())
        {
            DerWriter asn1w = new DerWriter(ms);
            // The signed structure is written inside one depth level, then ReleaseStream is called
            // before ms.ToArray() reads the bytes.
            asn1w.EnterDepth();
            asn1w.WriteNode(tbsCrt);
            asn1w.ExitDepth();
            asn1w.ReleaseStream();

            byte[] rawCert = ms.ToArray();
            cert = new Certificate(rawCert);
        }

        return cert;
    }

    /// <summary>
    /// Creates a certificate revocation list.
    /// </summary>
    /// <param name="a">Issuing certificate</param>
    /// <param name="b">Signature hash algorithm used for calculating certificate signature.</param>
    /// <param name="i">Custom CRL info.</param>
    /// <param name="m">Revoked certificates.</param>
    /// <returns>Generated certificate revocation list.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="a"/>, <paramref name="i"/> or <paramref name="m"/> is <b>null</b>.</exception>
    public static CertificateRevocationList IssueRevocationList(Certificate a, SignatureHashAlgorithm b, RevocationListOptions i, IEnumerable m)
    {
        if (a == null)
            throw new ArgumentNullException("issuerCert");
        if (i == null)
            throw new ArgumentNullException("crlInfo");
        if (m == null)
            throw new ArgumentNullException("revokedCertificates");

        CmsSigner signingAlg = new CmsSigner(a, b);

        var thisUpdate = i.ThisUpdate;
        var nextUpdate = i.NextUpdate;

        // As with certificates, equal update times are rejected.
        if (nextUpdate <= thisUpdate)
            throw new CertificateException("m.NextUpdate must greater than m.ThisUpdate");

        return new CertificateRevocationList(
            signingAlg,
            a,
            thisUpdate,
            nextUpdate,
            m);
    }

    static void SetExtension(CertificateExtensionCollection a, CertificateExtension b)
    {
        // Replaces the first extension whose OID matches, keeping its position; otherwise appends.
        // At most one entry is replaced.
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Oid == b.Oid)
            {
                ((Asn1Collection<CertificateExtension>)a)[i] = b;
                return;
            }
        }

        a.Add(b);
    }
}
