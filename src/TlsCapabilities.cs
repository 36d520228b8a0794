/*
 * Extension methods on TlsSettings work out which named groups, signature schemes and protocol
 * versions to offer. Groups and schemes start from fixed candidate arrays. A filter object built
 * from the settings maps each candidate to a flag, checks it against a mask and then applies
 * per-item availability rules. FilterOrFail keeps the passing items in candidate order and turns
 * an empty result into a fatal handshake-failure TlsException. The version list is built directly
 * and may be empty.
 */
using System;
using System.Collections.Generic;
internal static class TlsCapabilities
{
    /// <summary>
    /// The candidate order here is the order of the returned list. X448 has no case in
    /// GetGroupFlag, so it is tested with SecurityFlags.None.
    /// </summary>
    private static readonly ExtensionType2[] AllGroups = new ExtensionType2[]
    {
        ExtensionType2.Secp256r1,
        ExtensionType2.Secp384r1,
        ExtensionType2.Secp521r1,
        ExtensionType2.X25519,
        ExtensionType2.X448,
        ExtensionType2.Ffdhe2048,
        ExtensionType2.Ffdhe3072,
        ExtensionType2.Ffdhe4096,
        ExtensionType2.Ffdhe6144,
        ExtensionType2.Ffdhe8192
    };
    /// <summary>
    /// Ed448 likewise has no case in GetSchemeFlag and is tested with CertificateFlags.None.
    /// </summary>
    private static readonly CipherSuite[] AllSchemes = new CipherSuite[]
    {
        CipherSuite.EcdsaSecp256r1Sha256,
        CipherSuite.EcdsaSecp384r1Sha384,
        CipherSuite.EcdsaSecp521r1Sha512,
        CipherSuite.RsaPssRsaeSha256,
        CipherSuite.RsaPssRsaeSha384,
        CipherSuite.RsaPssRsaeSha512,
        CipherSuite.RsaPssPssSha256,
        CipherSuite.RsaPssPssSha384,
        CipherSuite.RsaPssPssSha512,
        CipherSuite.Ed25519,
        CipherSuite.Ed448,
        CipherSuite.RsaPkcs1Sha256,
        CipherSuite.RsaPkcs1Sha384,
        CipherSuite.RsaPkcs1Sha512,
        CipherSuite.EcdsaSha1,
        CipherSuite.RsaPkcs1Sha1
    };
    public static bool HasVersion(this TlsSettings settings, Rebex.Net.TlsVersion version)
    {
        // Returns true if the effective version shares any bit with version, so passing TLS12 |
        // TLS13 returns true when either one is enabled.
        return (settings.GetEffectiveVersion() & version) != 0;
    }
    private static SecurityFlags GetGroupFlag(ExtensionType2 group)
    {
        switch (group)
        {
            case ExtensionType2.Secp256r1:
                return SecurityFlags.Secp256r1;
            case ExtensionType2.Secp384r1:
                return SecurityFlags.Secp384r1;
            case ExtensionType2.Secp521r1:
                return SecurityFlags.Secp521r1;
            case ExtensionType2.X25519:
                return SecurityFlags.X25519;
            case ExtensionType2.Ffdhe2048:
                return SecurityFlags.Ffdhe2048;
            case ExtensionType2.Ffdhe3072:
                return SecurityFlags.Ffdhe3072;
            case ExtensionType2.Ffdhe4096:
                return SecurityFlags.Ffdhe4096;
            case ExtensionType2.Ffdhe6144:
                return SecurityFlags.Ffdhe6144;
            case ExtensionType2.Ffdhe8192:
                return SecurityFlags.Ffdhe8192;
            default:
                // Any group without its own flag, including X448, falls through to None.
                return SecurityFlags.None;
        }
    }
    private static CertificateFlags GetSchemeFlag(CipherSuite scheme)
    {
        switch (scheme)
        {
            case CipherSuite.RsaPkcs1Sha256:
                return CertificateFlags.RsaPkcs1Sha256;
            case CipherSuite.RsaPkcs1Sha384:
                return CertificateFlags.RsaPkcs1Sha384;
            case CipherSuite.RsaPkcs1Sha512:
                return CertificateFlags.RsaPkcs1Sha512;
            case CipherSuite.EcdsaSecp256r1Sha256:
                return CertificateFlags.EcdsaSecp256r1Sha256;
            case CipherSuite.EcdsaSecp384r1Sha384:
                return CertificateFlags.EcdsaSecp384r1Sha384;
            case CipherSuite.EcdsaSecp521r1Sha512:
                return CertificateFlags.EcdsaSecp521r1Sha512;
            case CipherSuite.RsaPssRsaeSha256:
                return CertificateFlags.RsaPssRsaeSha256;
            case CipherSuite.RsaPssRsaeSha384:
                return CertificateFlags.RsaPssRsaeSha384;
            case CipherSuite.RsaPssRsaeSha512:
                return CertificateFlags.RsaPssRsaeSha512;
            case CipherSuite.RsaPssPssSha256:
                return CertificateFlags.RsaPssPssSha256;
            case CipherSuite.RsaPssPssSha384:
                return CertificateFlags.RsaPssPssSha384;
            case CipherSuite.RsaPssPssSha512:
                return CertificateFlags.RsaPssPssSha512;
            case CipherSuite.Ed25519:
                return CertificateFlags.Ed25519;
            case CipherSuite.RsaPkcs1Sha1:
                return CertificateFlags.RsaPkcs1Sha1;
            case CipherSuite.EcdsaSha1:
                return CertificateFlags.EcdsaSha1;
            default:
                return CertificateFlags.None;
        }
    }
    public static ExtensionType2[] GetSupportedNamedGroups(this TlsSettings settings)
    {
        SuiteFilter filter = new SuiteFilter();
        filter.GroupMask = settings.ExtensionSet;
        // Unless Flags.Disabled is set, the five FFDHE flags are cleared from the mask, so those
        // groups fail the mask check in IsGroupAllowed.
        if (!Flags.Disabled)
        {
            filter.GroupMask &= ~(SecurityFlags.Ffdhe2048 | SecurityFlags.Ffdhe3072 | SecurityFlags.Ffdhe4096 | SecurityFlags.Ffdhe6144 | SecurityFlags.Ffdhe8192);
        }
        // Each curve is checked for TLS 1.3 only; a false result removes that curve even when its
        // flag is in the mask.
        filter.SupportsP256 = settings.IsCurveSupported(ErrorSubcode.Secp256r1, Rebex.Net.TlsProtocol.TLS13);
        filter.SupportsP384 = settings.IsCurveSupported(ErrorSubcode.Secp384r1, Rebex.Net.TlsProtocol.TLS13);
        filter.SupportsP521 = settings.IsCurveSupported(ErrorSubcode.Secp521r1, Rebex.Net.TlsProtocol.TLS13);
        filter.SupportsX25519 = settings.IsCurveSupported(ErrorSubcode.X25519, Rebex.Net.TlsProtocol.TLS13);
        string message;
        // The message is chosen up front but used only if no group passes. One text is used when
        // at least one curve is supported and another when none is.
        if (filter.SupportsP256 || filter.SupportsP384 || filter.SupportsP521 || filter.SupportsX25519)
        {
            message = StringLookup.GetString(59352);
        }
        else
        {
            message = StringLookup.GetString(59065);
        }
        return FilterOrFail<ExtensionType2>(AllGroups, new Func<ExtensionType2, bool>(filter.IsGroupAllowed), message);
    }
    public static CipherSuite[] GetSupportedSignatureSchemes(this TlsSettings settings)
    {
        SchemeFilter filter = new SchemeFilter();
        filter.Context = settings;
        // The scheme mask comes from the settings' KeyExchangeMode, read through the filter's
        // Context.
        filter.SignatureMask = filter.Context.KeyExchangeMode;
        return FilterOrFail<CipherSuite>(AllSchemes, new Func<CipherSuite, bool>(filter.IsSchemeAllowed), StringLookup.GetString(59369));
    }
    private static T[] FilterOrFail<T>(T[] items, Func<T, bool> predicate, string message)
    {
        List<T> result = new List<T>();
        foreach (T item in items)
        {
            if (predicate(item))
            {
                result.Add(item);
            }
        }
        // An empty result throws a fatal HandshakeFailure TlsException with the caller's message
        // and no inner exception, so callers never receive an empty array. An empty items array
        // ends up here too.
        if (result.Count == 0)
        {
            throw new Rebex.Net.TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, message, (Exception)null);
        }
        return result.ToArray();
    }
    public static NamedGroup[] GetSupportedVersionCodes(this TlsSettings settings)
    {
        // Codes are appended highest first; for an effective version of TLS12 | TLS13 the result
        // is [Tls13, Tls12].
        Rebex.Net.TlsVersion version = settings.GetEffectiveVersion();
        List<NamedGroup> codes = new List<NamedGroup>();
        if ((version & Rebex.Net.TlsVersion.TLS13) != 0)
        {
            codes.Add(NamedGroup.Tls13);
        }
        if ((version & Rebex.Net.TlsVersion.TLS12) != 0)
        {
            codes.Add(NamedGroup.Tls12);
        }
        if ((version & Rebex.Net.TlsVersion.TLS11) != 0)
        {
            codes.Add(NamedGroup.Tls11);
        }
        if ((version & Rebex.Net.TlsVersion.TLS10) != 0)
        {
            codes.Add(NamedGroup.Tls10);
        }
        // Unlike the filtered lists, an empty result is returned here instead of thrown.
        return codes.ToArray();
    }
    /// <summary>
    /// Holds the state for IsGroupAllowed, which is passed to FilterOrFail as a delegate; every
    /// field must be set before filtering starts.
    /// </summary>
    private sealed class SuiteFilter
    {
        public SecurityFlags GroupMask;
        public bool SupportsP256;
        public bool SupportsP384;
        public bool SupportsP521;
        public bool SupportsX25519;
        public bool IsGroupAllowed(ExtensionType2 group)
        {
            // The mask check comes first, so a group whose flag is cleared is rejected regardless
            // of curve support.
            if ((TlsCapabilities.GetGroupFlag(group) & GroupMask) == 0)
            {
                return false;
            }
            switch (group)
            {
                case ExtensionType2.Secp256r1:
                    return SupportsP256;
                case ExtensionType2.Secp384r1:
                    return SupportsP384;
                case ExtensionType2.Secp521r1:
                    return SupportsP521;
                case ExtensionType2.X25519:
                    return SupportsX25519;
                // FFDHE groups that pass the mask need no further check.
                default:
                    return true;
            }
        }
    }
    /// <summary>
    /// Counterpart of SuiteFilter for signature schemes; Context must be set because the ECDSA
    /// cases query it.
    /// </summary>
    private sealed class SchemeFilter
    {
        public CertificateFlags SignatureMask;
        public TlsSettings Context;
        public bool IsSchemeAllowed(CipherSuite scheme)
        {
            if ((TlsCapabilities.GetSchemeFlag(scheme) & SignatureMask) == 0)
            {
                return false;
            }
            // ECDSA schemes also need the algorithm to be available in the settings for the curve
            // named by the looked-up string. Ed25519 and the RSA-PSS-PSS schemes are refused even
            // when their flag is in the mask, and all others pass.
            switch (scheme)
            {
                case CipherSuite.EcdsaSecp256r1Sha256:
                    return Context.IsAlgorithmAvailable(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20762));
                case CipherSuite.EcdsaSecp384r1Sha384:
                    return Context.IsAlgorithmAvailable(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20742));
                case CipherSuite.EcdsaSecp521r1Sha512:
                    return Context.IsAlgorithmAvailable(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20793));
                case CipherSuite.Ed25519:
                case CipherSuite.RsaPssPssSha256:
                case CipherSuite.RsaPssPssSha384:
                case CipherSuite.RsaPssPssSha512:
                    return false;
                default:
                    return true;
            }
        }
    }
}
