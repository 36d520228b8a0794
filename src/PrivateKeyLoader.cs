/*
 * Creates a fresh key for a key exchange group. The group is mapped to its parameters, and then
 * either fixed Diffie-Hellman group parameters are imported or a key is generated on a curve. The
 * helper and its exported public key data are then wrapped in a PrivateKeyHandle. The loader keeps
 * only a disposed flag, and after Dispose every LoadPrivateKey call throws.
 */
using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Generates key exchange keys for the requested group.
/// </summary>
internal class PrivateKeyLoader : CertificateSource, IDisposable
{
    private bool mDisposed;

    /// <summary>
    /// Generates a key for the given key exchange group.
    /// </summary>
    /// <param name="group">Key exchange group.</param>
    /// <exception cref="Tls13Exception">The group is not supported.</exception>
    public PrivateKeyHandle LoadPrivateKey(ExtensionType2 group)
    {
        ThrowIfDisposed();
        KeyAlgorithmInfo2 info = KeyExchangeGroups.ToGroupParameters(group);
        DiffieHellmanHelper helper = new DiffieHellmanHelper();
        AsymmetricKeyAlgorithmId algorithm = info.Algorithm;
        // Groups flagged UsesSecurityLevel take the Diffie-Hellman path and must be known to
        // DiffieHellmanGroups, or a Tls13Exception is raised.
        if (info.UsesSecurityLevel)
        {
            if (DiffieHellmanGroups.IsSupportedGroup(group))
            {
                helper.ImportDiffieHellman(DiffieHellmanGroups.GetGroupParameters(group));
            }
            else
            {
                throw new Tls13Exception(StringLookup.GetString(60991));
            }
        }
        else
        {
            helper.GenerateKeyByCurve(algorithm, (string)info.SignatureAlgorithm);
        }

        // When the helper reports IsPublicKey, Empty is passed, so the handle never disposes it;
        // otherwise the handle owns the helper.
        return new PrivateKeyHandle(helper.Algorithm,
            helper.IsPublicKey ? Option<DiffieHellmanHelper>.Empty : (Option<DiffieHellmanHelper>)helper,
            (Segment<byte>)helper.ExportPublicKeyData());
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (mDisposed)
        {
            return;
        }
        DisposeManaged(true);
        mDisposed = true;
    }

    protected void DisposeManaged(bool disposing)
    {
    }

    protected virtual void ThrowIfDisposed()
    {
        if (mDisposed)
        {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
}
