using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;

/// <summary>
/// Base class for Diffie-Hellman key exchange implementations.
/// </summary>
internal abstract class DiffieHellmanBase : AsymmetricAlgorithm, IKeyAlgorithm, IKeyBlobProvider, IHashComputer
{
    public DiffieHellmanBase()
    {
    }

    /// <summary>
    /// Gets the shared secret as the byte array derived from established key exchange.
    /// </summary>
    /// <param name="otherPublicKey">Big endian encoded byte array of remote party's (Bob's) public key.</param>
    /// <returns>Big-endian encoded shared secret you (Alice) and remote party (Bob) established.</returns>
    public virtual byte[] DeriveSharedSecret(byte[] otherPublicKey)
    {
        // Pads by default, so a secret whose first byte is 0x80 or above comes back with a leading
        // 0x00. Callers that need the raw value use the internal overload.
        return this.DeriveSharedSecret(otherPublicKey, true);
    }

    /// <summary>
    /// Gets shared secret and prefixes it with zero byte if high-order bit is set.
    /// </summary>
    /// <param name="otherPublicKey">Big endian encoded byte array of remote party's (Bob's) public key.</param>
    /// <returns>Shared secret (big endian, possibly prefixed with zeroed byte if necessary).</returns>
    internal abstract byte[] DeriveSharedSecret(byte[] otherPublicKey, bool paddHighBit);

    byte[] IKeyBlobProvider.GetKeyBlob()
    {
        return this.ExportPublicKey();
    }

    /// <summary>
    /// Gets public key value as byte array.
    /// </summary>
    public abstract byte[] ExportPublicKey();

    /// <summary>
    /// Routes to the unpadded overload, so the hash path gets the secret without the extra zero
    /// byte that the public overload may add.
    /// </summary>
    byte[] IHashComputer.EncryptAndReverse(byte[] otherPublicKey)
    {
        return this.DeriveSharedSecret(otherPublicKey, false);
    }

    /// <summary>
    /// Sets the <see cref="DiffieHellmanParameters"/> for current DH instance.
    /// </summary>
    /// <param name="param">
    /// The <see cref="DiffieHellmanParameters"/> containing algorithm parametrers to import. This can
    /// be exported using ExportParameters calls.
    /// </param>
    public abstract void ImportParameters(DiffieHellmanParameters param);
    /// <summary>
    /// Calculates and returns the <see cref="DiffieHellmanParameters"/> for current DH instance.
    /// </summary>
    /// <param name="includePrivateParameters">Pass true if the private parameters should be exported, otherwise false.</param>
    public abstract DiffieHellmanParameters ExportParameters(bool includePrivateParameters);

    AsymmetricKeyAlgorithmId IKeyAlgorithm.AlgorithmId
    {
        get { return AsymmetricKeyAlgorithmId.DiffieHellman; }
    }

    string IKeyAlgorithm.Name
    {
        get { return StringLookup.GetString(97267); }
    }

    //generator value
    static readonly byte[] wellknown_modp0 = { 2 };

    /// <summary>
    /// Gets the generator value.
    /// </summary>
    public static byte[] GetGenerator()
    {
        // Hands out a clone so callers cannot change the shared static array.
        return (byte[])wellknown_modp0.Clone();
    }

    /// <summary>
    /// Gets the prime of the well-known group 2.
    /// </summary>
    public static byte[] GetPrimeGroup2()
    {
        return DiffieHellmanPresets.GetWellKnownGroup(2).P;
    }

    /// <summary>
    /// Gets the prime of the well-known group 14.
    /// </summary>
    public static byte[] GetPrimeGroup14()
    {
        return DiffieHellmanPresets.GetWellKnownGroup(14).P;
    }

    /// <summary>
    /// Rejects a missing or empty P, and a P that is a single byte once leading zeros are removed.
    /// When trimLeadingZeros is true, it also strips leading zeros from P, G, X and Y in place and
    /// returns the same object it was given. When false, it only validates and leaves every field
    /// untouched.
    /// </summary>
    internal static DiffieHellmanParameters NormalizeParameters(DiffieHellmanParameters parameters, bool trimLeadingZeros)
    {
        byte[] k;

        byte[] now_bob_noleadingzero = parameters.P;
        if (now_bob_noleadingzero == null || now_bob_noleadingzero.Length == 0)
            throw new CryptographicException(StringLookup.GetString(77545), StringLookup.GetString(58776));
        else
            k = ByteArrayUtilities.TrimLeadingZeros(parameters.P);

        // Checked on the trimmed value, so { 0, 0, 7 } fails just like { 7 }.
        if (k.Length == 1)
            throw new CryptographicException(StringLookup.GetString(77460));

        if (trimLeadingZeros)
        {
            parameters.P = k;
            // G, X and Y are optional at this point. Null fields are skipped; callers that need G
            // or X check for them later.
            if (parameters.G != null)
            {
                parameters.G = ByteArrayUtilities.TrimLeadingZeros(parameters.G);
            }
            if (parameters.X != null)
            {
                parameters.X = ByteArrayUtilities.TrimLeadingZeros(parameters.X);
            }
            if (parameters.Y != null)
            {
                parameters.Y = ByteArrayUtilities.TrimLeadingZeros(parameters.Y);
            }
        }

        return parameters;
    }
}
