/// <summary>
/// Diffie-Hellman key agreement built on LargeInteger arithmetic, with the prime, generator and key
/// pair held in shared fields and created only when first needed. ExportPublicKey, ExportParameters
/// and DeriveSharedSecret each call EnsureKeys first. If no prime is set yet, EnsureKeys searches
/// for a random probable prime of the configured size, uses 5 as the generator and makes a key
/// pair. ImportParameters can set the group and keys beforehand, which skips that search. Before
/// computing a shared secret, a peer's public value is range-checked against the prime. XML
/// conversion and the signature algorithm are not supported.
/// </summary>
internal class ManagedDiffieHellman : DiffieHellmanBase {
    /// <summary>
    /// A null prime means no group is set yet, and EnsureKeys uses that as its lazy-initialisation
    /// test.
    /// </summary>
    private LargeInteger prime;
    private LargeInteger generator;
    private LargeInteger privateKey;
    private LargeInteger publicKey;
    private System.Security.Cryptography.RandomNumberGenerator random;
    private int maxKeySize;

    internal static int GetMaxKeySize() {
        return 16384;
    }

    public ManagedDiffieHellman() : this(1024) {
    }

    public ManagedDiffieHellman(int keySize) {
        maxKeySize = GetMaxKeySize();
        // Sizes are in bits, must be multiples of 8 and lie within 128 to maxKeySize; for example
        // 1000 is accepted and 1001 is rejected. LegalKeySizes below advertises the same rule.
        if (keySize % 8 != 0 || keySize < 128 || keySize > maxKeySize) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(77639), keySize.ToString());
        }
        KeySizeValue = keySize;
        System.Security.Cryptography.KeySizes[] legalSizes = new System.Security.Cryptography.KeySizes[1];
        legalSizes[0] = new System.Security.Cryptography.KeySizes(128, maxKeySize, 8);
        LegalKeySizesValue = legalSizes;
        random = FeatureFlags2.CreateRandomGenerator();
    }

    public override string SignatureAlgorithm {
        get {
            throw new System.NotSupportedException(StringLookup.GetString(75950));
        }
    }

    public override string KeyExchangeAlgorithm {
        get {
            return StringLookup.GetString(76098);
        }
    }

    public override string ToXmlString(bool includePrivateParameters) {
        throw new System.NotSupportedException(StringLookup.GetString(76147));
    }

    public override void FromXmlString(string xmlString) {
        throw new System.NotSupportedException(StringLookup.GetString(76147));
    }

    public override byte[] ExportPublicKey() {
        EnsureKeys();
        return publicKey.ToByteArray(false);
    }

    internal override byte[] DeriveSharedSecret(byte[] otherPublicKey, bool signed) {
        EnsureKeys();
        LargeInteger other = LargeInteger.FromUnsignedBytes(otherPublicKey);
        // Only values with 1 < y < p - 1 are accepted. For p = 23 that means 2 to 21, so 0, 1 and
        // 22 are rejected.
        if (!IsPublicValueInRange(other.ToByteArray(false), prime.ToByteArray(false))) {
            throw new System.Security.Cryptography.CryptographicException("Invalid Diffie-Hellman public key.");
        }
        LargeInteger secret = other.ModPow(privateKey, prime);
        return secret.ToByteArray(signed);
    }

    private static bool IsPublicValueInRange(byte[] value, byte[] modulus) {
        // Subtracts one from the modulus with borrow, treating index 0 as most significant. For
        // example {0x01,0x00} becomes {0x00,0xFF}, which is 255.
        byte[] upper = (byte[])modulus.Clone();
        for (int i = upper.Length - 1; i >= 0; i--) {
            if (upper[i] != 0) {
                upper[i]--;
                break;
            }
            upper[i] = 0xFF;
        }
        return CompareUnsigned(value, new byte[] { 1 }) > 0 && CompareUnsigned(value, upper) < 0;
    }

    /// <summary>
    /// Compares magnitudes after skipping leading zero bytes, so {0,5} equals {5}. A longer
    /// significant length means the larger value; at equal length the first differing byte decides.
    /// Returns -1, 0 or 1.
    /// </summary>
    private static int CompareUnsigned(byte[] a, byte[] b) {
        int ia = 0;
        while (ia < a.Length && a[ia] == 0) {
            ia++;
        }
        int ib = 0;
        while (ib < b.Length && b[ib] == 0) {
            ib++;
        }
        int la = a.Length - ia;
        int lb = b.Length - ib;
        if (la != lb) {
            return la < lb ? -1 : 1;
        }
        for (int i = 0; i < la; i++) {
            if (a[ia + i] != b[ib + i]) {
                return a[ia + i] < b[ib + i] ? -1 : 1;
            }
        }
        return 0;
    }

    private void EnsureKeys() {
        // The prime is already set, either generated earlier or imported, so it is kept.
        if (prime != null) {
            return;
        }
        generator = (LargeInteger)5;
        int length = KeySizeValue / 8;
        byte[] buffer = new byte[length];
        do {
            random.GetBytes(buffer);
            // Setting the top bit makes the candidate exactly KeySizeValue bits long, and setting
            // the low bit makes it odd. New candidates are drawn until IsProbablePrime(80) passes.
            buffer[0] |= 128;
            buffer[length - 1] |= 1;
            prime = LargeInteger.FromUnsignedBytes(buffer);
        } while (!prime.IsProbablePrime(80));
        GenerateKeyPair();
    }

    private void GenerateKeyPair() {
        int length = KeySizeValue / 8;
        byte[] buffer = new byte[length];
        random.GetBytes(buffer);
        // The private key has the same byte length as the prime.
        privateKey = LargeInteger.FromUnsignedBytes(buffer);
        publicKey = generator.ModPow(privateKey, prime);
    }

    public override void ImportParameters(Rebex.Security.Cryptography.DiffieHellmanParameters parameters) {
        parameters = DiffieHellmanBase.NormalizeParameters(parameters, true);
        prime = LargeInteger.FromUnsignedBytes(parameters.P);
        if (parameters.G == null) {
            generator = null;
        } else {
            generator = LargeInteger.FromUnsignedBytes(parameters.G);
        }
        // Key size comes from the imported prime's bit length, so it need not be a multiple of 8;
        // a 1023-bit prime gives 1023.
        KeySizeValue = prime.BitLength();
        if (KeySizeValue < 128 || KeySizeValue > maxKeySize) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(77639), KeySizeValue.ToString());
        }
        // A supplied X is used as is. Y is taken from the parameters or computed from G, and with
        // neither, publicKey is left as it was.
        if (parameters.X != null) {
            privateKey = LargeInteger.FromUnsignedBytes(parameters.X);
            if (parameters.Y != null) {
                publicKey = LargeInteger.FromUnsignedBytes(parameters.Y);
            } else if (generator != null) {
                publicKey = generator.ModPow(privateKey, prime);
            }
            return;
        }
        // With no private key supplied, a generator is needed to create a new pair.
        if (generator == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(75782));
        }
        GenerateKeyPair();
    }

    public override Rebex.Security.Cryptography.DiffieHellmanParameters ExportParameters(bool includePrivateParameters) {
        EnsureKeys();
        Rebex.Security.Cryptography.DiffieHellmanParameters result = default(Rebex.Security.Cryptography.DiffieHellmanParameters);
        result.P = prime.ToByteArray(false);
        // G is exported only when a generator is known, and X only when private parameters are
        // requested.
        if (generator != null) {
            result.G = generator.ToByteArray(false);
        }
        if (includePrivateParameters) {
            result.X = privateKey.ToByteArray(false);
        }
        result.Y = publicKey.ToByteArray(false);
        return result;
    }

    protected override void Dispose(bool disposing) {
        // Only the random generator reference is dropped; the key material fields are left
        // untouched.
        random = null;
    }
}
