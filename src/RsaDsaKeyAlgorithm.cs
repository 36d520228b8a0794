/// <summary>
/// Wraps a .NET RSA or DSA key in the AsymmetricKeyAdapter interface, and picks the RSA or DSA
/// branch at each call by testing the runtime type of WrappedAlgorithm. Create2 chooses the
/// constructor, which fixes the algorithm id and the name prefix for the life of the object.
/// CanHandleRequest and CanHandleSignature report which padding and hash combinations the overrides
/// accept. Encrypt, Decrypt, Sign and VerifyHash check the same rules and throw
/// CryptographicException when a rule is broken. Any case this class does not cover goes to the
/// base adapter. Private-key export first checks CryptoServiceProvider key containers through
/// CheckCspKeyProtection.
/// </summary>
internal class RsaDsaKeyAlgorithm : AsymmetricKeyAdapter
{
    /// <summary>
    /// Set once by whichever constructor runs, so it always matches the wrapped key's family.
    /// </summary>
    private readonly Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId algorithmId;
    /// <summary>
    /// Prefix that AlgorithmName joins with the key size. It is looked up once per instance.
    /// </summary>
    private readonly string algorithmName;

    public RsaDsaKeyAlgorithm(System.Security.Cryptography.RSA rsa, bool ownsAlgorithm) : base(rsa, ownsAlgorithm)
    {
        algorithmId = Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.RSA;
        algorithmName = StringLookup.GetString(97275);
    }

    public RsaDsaKeyAlgorithm(System.Security.Cryptography.DSA dsa, bool ownsAlgorithm) : base(dsa, ownsAlgorithm)
    {
        algorithmId = Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.DSA;
        algorithmName = StringLookup.GetString(97271);
    }

    /// <summary>
    /// RSA is tested before DSA, and the first match decides the wrapper. Any other
    /// AsymmetricAlgorithm, such as an elliptic-curve key, gives null, so callers must check the
    /// result.
    /// </summary>
    public static RsaDsaKeyAlgorithm Create2(System.Security.Cryptography.AsymmetricAlgorithm algorithm, bool ownsAlgorithm)
    {
        System.Security.Cryptography.RSA rsa = algorithm as System.Security.Cryptography.RSA;
        if (rsa != null) return new RsaDsaKeyAlgorithm((System.Security.Cryptography.RSA)algorithm, ownsAlgorithm);

        if (algorithm is System.Security.Cryptography.DSA)
            return new RsaDsaKeyAlgorithm((System.Security.Cryptography.DSA)algorithm, ownsAlgorithm);
        return null;
    }

    public override Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId Algorithm
    {
        get
        {
            return algorithmId;
        }
    }

    public override string AlgorithmName
    {
        get
        {
            // Joins the prefix with the current key size in bits. For a 2048-bit key the result is
            // the prefix followed by "2048". The size is read on each call, not cached.
            return algorithmName + WrappedAlgorithm.KeySize;
        }
    }

    private bool HasExpectedTypeName()
    {
        if (WrappedAlgorithm.GetType().Name == StringLookup.GetString(86886))
            return true;
        return false;
    }

    public override bool CanHandleRequest(HashSpec request)
    {
        // Non-RSA keys, including DSA, defer entirely to the base adapter. Only RSA requests are
        // decided here.
        if (WrappedAlgorithm as System.Security.Cryptography.RSA == null) return base.CanHandleRequest(request);

        switch (request.Kind)
        {
            // PKCS#1 padding is accepted for any RSA key. Encrypt and Decrypt send non-CSP keys to
            // the base implementation.
            case PaddingMode3.Pkcs1:
                return true;

            // OAEP is accepted only when the request carries no Key bytes, both hash ids agree and
            // the hash is SHA1. These are the same conditions GetUseOaep enforces. The key must
            // also be an RSACryptoServiceProvider, because only its Encrypt(byte[], bool) overload
            // is used here.
            case PaddingMode3.Oaep:
                if (!ByteArrayUtilities.IsNullOrEmpty(request.Key)) return false;
                if (request.HashId != request.SecondHashId) return false;

                switch (request.HashId)
                {
                    case Rebex.Security.Cryptography.HashingAlgorithmId.SHA1:
                        return WrappedAlgorithm is System.Security.Cryptography.RSACryptoServiceProvider;
                }

                return false;
        }

        return false;
    }

    public override byte[] Encrypt(byte[] data, HashSpec request)
    {
        System.Security.Cryptography.RSA rsa = WrappedAlgorithm as System.Security.Cryptography.RSA;
        // Only CSP-backed RSA keys are handled locally, by mapping the request to the provider's
        // boolean OAEP flag. Every other key goes to base.Encrypt.
        System.Security.Cryptography.RSACryptoServiceProvider csp = rsa as System.Security.Cryptography.RSACryptoServiceProvider;
        if (csp != null)
        {
            bool useOaep;
            GetUseOaep(request, out useOaep);
            return csp.Encrypt(data, useOaep);
        }

        return base.Encrypt(data, request);
    }

    public override byte[] Decrypt(byte[] data, HashSpec request)
    {
        System.Security.Cryptography.RSA rsa = WrappedAlgorithm as System.Security.Cryptography.RSA;
        System.Security.Cryptography.RSACryptoServiceProvider csp = rsa as System.Security.Cryptography.RSACryptoServiceProvider;
        if (csp != null)
        {
            // A public-only CSP key cannot decrypt, so this fails early with a specific message
            // instead of calling the provider.
            if (csp.PublicOnly) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86815));

            bool useOaep;
            GetUseOaep(request, out useOaep);
            return csp.Decrypt(data, useOaep);
        }

        return base.Decrypt(data, request);
    }

    /// <summary>
    /// Turns a HashSpec into the single boolean that RSACryptoServiceProvider accepts. Pkcs1 maps
    /// to false. Oaep maps to true only after three checks in this order: hash is SHA1,
    /// SecondHashId equals HashId, and Key is null or empty. For example, OAEP with SHA256 fails at
    /// the first check, and the HashId value is placed in the message. Any other Kind reaches the
    /// final throw.
    /// </summary>
    private static void GetUseOaep(HashSpec request, out bool useOaep)
    {
        switch (request.Kind)
        {
            case PaddingMode3.Pkcs1:
                useOaep = false;
                return;

            case PaddingMode3.Oaep:
                switch (request.HashId)
                {
                    case Rebex.Security.Cryptography.HashingAlgorithmId.SHA1:
                        break;

                    default:
                        throw new System.Security.Cryptography.CryptographicException(string.Concat(StringLookup.GetString(86362), request.HashId, StringLookup.GetString(86347)));
                }

                if (request.SecondHashId != request.HashId) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(84693));
                if (!ByteArrayUtilities.IsNullOrEmpty(request.Key)) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86379));
                useOaep = true;
                return;
        }

        throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
    }

    public override bool CanHandleSignature(SignatureSpec signature)
    {
        // For RSA, the hash must be in the supported list and the padding scheme must be Pkcs1.
        // For DSA, only Default padding with SHA1 is accepted. Keys of neither type defer to base.
        if (WrappedAlgorithm as System.Security.Cryptography.RSA != null)
        {
            if (IsSupportedRsaHash(signature.SignatureHash)) return signature.KeyType == Rebex.Security.Cryptography.SignaturePaddingScheme.Pkcs1;
            return false;
        }

        if (WrappedAlgorithm is System.Security.Cryptography.DSA)
        {
            if (signature.KeyType == Rebex.Security.Cryptography.SignaturePaddingScheme.Default) return signature.SignatureHash == Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1;
            return false;
        }

        return base.CanHandleSignature(signature);
    }

    public override byte[] Sign(byte[] hash, SignatureSpec signature)
    {
        System.Security.Cryptography.RSA rsa = WrappedAlgorithm as System.Security.Cryptography.RSA;
        if (rsa != null)
        {
            // RSA signing checks the padding scheme before the hash, so a request that is wrong on
            // both counts reports the padding error. The hash name passed on is the enum's
            // ToString() text.
            if (signature.KeyType != Rebex.Security.Cryptography.SignaturePaddingScheme.Pkcs1) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86843));

            if (!IsSupportedRsaHash(signature.SignatureHash)) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(87037));
            return ManagedRsa.CreatePkcs1Signature(rsa, hash, signature.SignatureHash.ToString());
        }

        System.Security.Cryptography.DSA dsa = WrappedAlgorithm as System.Security.Cryptography.DSA;
        if (dsa != null)
        {
            // DSA checks the hash before the padding scheme, the reverse of the RSA branch.
            // CreateSignature receives the caller's precomputed hash unchanged.
            if (signature.SignatureHash != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86975));
            if (signature.KeyType != Rebex.Security.Cryptography.SignaturePaddingScheme.Default) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
            return dsa.CreateSignature(hash);
        }

        return base.Sign(hash, signature);
    }

    public override bool VerifyHash(byte[] hash, byte[] signatureData, SignatureSpec signature)
    {
        System.Security.Cryptography.RSA rsa = WrappedAlgorithm as System.Security.Cryptography.RSA;
        if (rsa != null)
        {
            // Verification applies the same RSA rules as Sign, in the same order. A rule violation
            // throws; it does not return false. Only a well-formed request that fails the check
            // returns false.
            if (signature.KeyType != Rebex.Security.Cryptography.SignaturePaddingScheme.Pkcs1) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
            if (!IsSupportedRsaHash(signature.SignatureHash)) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(87037));
            return ManagedRsa.VerifyPkcs1Signature(rsa, hash, signature.SignatureHash.ToString(), signatureData);
        }

        System.Security.Cryptography.DSA dsa = WrappedAlgorithm as System.Security.Cryptography.DSA;
        if (dsa != null)
        {
            // Like Sign, DSA verification accepts only SHA1 with Default padding. Otherwise it
            // throws before calling VerifySignature.
            if (signature.SignatureHash != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86975));
            if (signature.KeyType != Rebex.Security.Cryptography.SignaturePaddingScheme.Default) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
            return dsa.VerifySignature(hash, signatureData);
        }

        return base.VerifyHash(hash, signatureData, signature);
    }

    /// <summary>
    /// The MD5, SHA1, SHA256, SHA384, SHA512 and MD5SHA1 values are accepted. Every other enum
    /// value makes CanHandleSignature return false, and makes Sign and VerifyHash throw.
    /// </summary>
    private static bool IsSupportedRsaHash(Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm)
    {
        switch (hashAlgorithm)
        {
            case Rebex.Security.Certificates.SignatureHashAlgorithm.MD5:
            case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1:
            case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256:
            case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384:
            case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512:
                return true;

            case Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1:
                return true;

            default:
                return false;
        }
    }

    public override Rebex.Security.Cryptography.Pkcs.PublicKeyInfo ExportPublicKey()
    {
        System.Security.Cryptography.RSA rsa = WrappedAlgorithm as System.Security.Cryptography.RSA;
        // ExportParameters(false) exports only the public part, so this works for public-only keys
        // as well.
        if (rsa != null) return new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo(rsa.ExportParameters(false));

        System.Security.Cryptography.DSA dsa = WrappedAlgorithm as System.Security.Cryptography.DSA;
        if (dsa != null) return new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo(dsa.ExportParameters(false));

        return base.ExportPublicKey();
    }

    public override Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo GetPrivateKeyInfo(bool rejectProtected)
    {
        System.Security.Cryptography.RSA rsa = WrappedAlgorithm as System.Security.Cryptography.RSA;
        if (rsa != null)
        {
            System.Security.Cryptography.RSACryptoServiceProvider csp = rsa as System.Security.Cryptography.RSACryptoServiceProvider;
            // For CSP keys, the container is checked before ExportParameters(true). Public-only,
            // optionally protected, or non-exportable keys are then rejected with this class's own
            // messages before any export is tried.
            if (csp != null) CheckCspKeyProtection(csp.PublicOnly, csp, rejectProtected);
            return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(rsa.ExportParameters(true));
        }

        System.Security.Cryptography.DSA dsa = WrappedAlgorithm as System.Security.Cryptography.DSA;
        if (dsa == null) return base.GetPrivateKeyInfo(rejectProtected);

        System.Security.Cryptography.DSACryptoServiceProvider csp2 = dsa as System.Security.Cryptography.DSACryptoServiceProvider;
        if (csp2 != null) CheckCspKeyProtection(csp2.PublicOnly, csp2, rejectProtected);

        return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(dsa.ExportParameters(true));
    }

    public override System.Security.Cryptography.CspParameters GetCspParameters()
    {
        System.Security.Cryptography.RSACryptoServiceProvider csp = WrappedAlgorithm as System.Security.Cryptography.RSACryptoServiceProvider;
        // A persisted CSP key returns parameters that identify its container. An ephemeral CSP
        // key, with PersistKeyInCsp false, returns null. Keys that are not CSP keys defer to base.
        if (csp != null) return csp.PersistKeyInCsp ? AsymmetricKeyAdapter.ToCspParameters(csp.CspKeyContainerInfo) : null;
        System.Security.Cryptography.DSACryptoServiceProvider csp2 = WrappedAlgorithm as System.Security.Cryptography.DSACryptoServiceProvider;
        if (csp2 != null) return csp2.PersistKeyInCsp ? AsymmetricKeyAdapter.ToCspParameters(csp2.CspKeyContainerInfo) : null;
        return base.GetCspParameters();
    }

    /// <summary>
    /// Does nothing on compact platforms or when the key has no container info. Otherwise it throws
    /// if the key is public-only, if rejectProtected is set and the container is protected, or if
    /// the key is not exportable.
    /// </summary>
    internal static void CheckCspKeyProtection(bool publicOnly, System.Security.Cryptography.ICspAsymmetricAlgorithm key, bool rejectProtected)
    {
        if (CoreUtilities.IsCompactPlatform) return;
        System.Security.Cryptography.CspKeyContainerInfo info = key.CspKeyContainerInfo;
        if (info == null) return;
        if (publicOnly) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85879));
        if (rejectProtected && info.Protected) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(84068));

        bool exportable;
        try
        {
            exportable = info.Exportable;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // If reading Exportable throws, the key is treated as exportable. The later
            // ExportParameters call then decides, instead of this check blocking the export.
            exportable = true;
        }

        if (!exportable) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86679));
    }
}
