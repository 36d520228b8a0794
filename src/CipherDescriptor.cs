/*
 * Maps an SSH cipher name to an algorithm, key size, IV length, block size and cipher kind, then
 * builds transforms and packet cipher wrappers from those values. The constructor picks every
 * value from the name alone. SetKey and SetIv must be called before CreateTransform or either
 * stream factory, because those read the stored key and iv. CreateTransform sets up an unpadded
 * symmetric transform, wraps it for counter mode, or skips 1536 bytes of keystream for the Discard
 * kind. CreateCryptoStream and CreateBoundedCryptoStream wrap an inner PacketCipher. For the Gcm
 * kind they use GCM or AEAD objects; otherwise they use MAC-paired wrappers chosen by the
 * MacDescriptor's EncryptThenMac flag.
 */
using System;

internal class CipherDescriptor
{
    /// <summary>
    /// Block size in bytes, passed to the GCM support check in IsAvailable and to both GCM engine
    /// factories.
    /// </summary>
    internal const int GcmBlockSize = 16;

    /// <summary>
    /// Tag size in bytes, passed to the same GCM support check and engine factories.
    /// </summary>
    internal const int GcmTagSize = 16;

    /// <summary>
    /// Standard is the zero default and is left in place for CBC names. Discard is set for the
    /// arcfour names, Counter for names ending in "ctr", and Gcm for both AES-GCM names and for
    /// chacha20-poly1305.
    /// </summary>
    private enum CipherKind : int
    {
        Standard = 0,
        Discard = 1,
        Counter = 2,
        Gcm = 3
    }

    private Rebex.Security.Cryptography.SymmetricKeyAlgorithmId algorithmId;
    private CipherDescriptor.CipherKind kind;
    private System.Security.Cryptography.CipherMode cipherMode;
    private string algorithmName;
    private Rebex.Net.SshEncryptionAlgorithm encryptionAlgorithm;
    private int keySizeBits;
    private bool encrypt;
    private byte[] key;
    private byte[] iv;
    /// <summary>
    /// Block size in bytes; CreateTransform multiplies it by 8 to get bits, so 16 becomes 128.
    /// </summary>
    private int blockSize;
    private int keyLength;
    private int ivLength;

    public string AlgorithmName
    {
        get { return algorithmName; }
    }

    public Rebex.Net.SshEncryptionAlgorithm EncryptionAlgorithm
    {
        get { return encryptionAlgorithm; }
    }

    public int KeySizeBits
    {
        get { return keySizeBits; }
    }

    /// <summary>
    /// Also true for chacha20-poly1305, because the constructor gives that name the Gcm kind.
    /// </summary>
    public bool IsAead
    {
        get { return (kind == CipherDescriptor.CipherKind.Gcm); }
    }

    public int KeyLength
    {
        get { return keyLength; }
        private set { keyLength = value; }
    }

    public int IvLength
    {
        get { return ivLength; }
        private set { ivLength = value; }
    }

    /// <summary>
    /// Stores the array reference as given; the transforms and wrappers are built from it later, so
    /// it must be set before they are created.
    /// </summary>
    public void SetKey(byte[] value)
    {
        key = value;
    }

    public void SetIv(byte[] value)
    {
        iv = value;
    }

    /// <summary>
    /// True when the cipher engine factory supports GCM with 16-byte blocks and 16-byte tags.
    /// </summary>
    internal static bool IsAvailable()
    {
        return CipherEngineFactory.IsSupported(GcmBlockSize, GcmTagSize);
    }

    /// <summary>
    /// Gcm kind, including chacha20-poly1305, maps to GCM; Counter maps to CTR; ArcFour maps to
    /// None. Everything else maps to CBC, including names the constructor did not recognise.
    /// </summary>
    internal Rebex.Net.SshEncryptionMode GetEncryptionMode()
    {
        switch (kind)
        {
            case CipherDescriptor.CipherKind.Gcm:
                return Rebex.Net.SshEncryptionMode.GCM;
            case CipherDescriptor.CipherKind.Counter:
                return Rebex.Net.SshEncryptionMode.CTR;
        }

        if (algorithmId == Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour)
            return Rebex.Net.SshEncryptionMode.None;
        return Rebex.Net.SshEncryptionMode.CBC;
    }

    public System.Security.Cryptography.ICryptoTransform CreateTransform()
    {
        var settings = new SymmetricCryptoSettings(algorithmId);
        // The transform adds and strips no padding, so callers must supply data in whole blocks.
        settings.Padding = System.Security.Cryptography.PaddingMode.None;

        settings.Mode = cipherMode;

        settings.BlockSize = blockSize * 8;

        settings.SetKey(key);
        // For Counter the ECB engine is always created as an encryptor, whatever the encrypt flag
        // says, and iv goes to BufferedKeystreamTransform instead of the settings.
        if (kind == CipherDescriptor.CipherKind.Counter)
            return new BufferedKeystreamTransform(settings.CreateEncryptor(), iv);
        // ArcFour takes no IV; IvLength stays 0 for the arcfour names.
        if (settings.AlgorithmId != Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour)
            settings.SetIv(iv);
        var transform = encrypt ? settings.CreateEncryptor() : settings.CreateDecryptor();
        // Runs 1536 zero bytes through the fresh transform and drops the output, so the first real
        // byte uses keystream from position 1536 onward.
        if (kind == CipherDescriptor.CipherKind.Discard)
        {
            var discarded = new byte[1536];
            transform.TransformBlock(discarded, 0, discarded.Length, discarded, 0);
        }

        return transform;
    }

    /// <summary>
    /// Each case sets the key size in bits, KeyLength in bytes and the block size. For example,
    /// "aes192-ctr" gives 192 bits, a 24-byte key and 16-byte blocks, then the suffix check below
    /// makes it Counter over ECB. An unrecognised name returns at default and leaves every field at
    /// its zero or null value.
    /// </summary>
    public CipherDescriptor(string name, bool forEncryption)
    {
        algorithmName = name;
        encrypt = forEncryption;
        switch (name)
        {
            case "3des-cbc":
            case "3des-ctr":
                keySizeBits = 168;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.TripleDES;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.TripleDES;
                KeyLength = 24;
                IvLength = blockSize = 8;
                break;
            case "aes256-cbc":
            case "aes256-ctr":
                keySizeBits = 256;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.AES;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES;
                KeyLength = 32;
                IvLength = blockSize = 16;
                break;
            case "aes192-cbc":
            case "aes192-ctr":
                keySizeBits = 192;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.AES;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES;
                KeyLength = 24;
                IvLength = blockSize = 16;
                break;
            case "aes128-cbc":
            case "aes128-ctr":
                keySizeBits = 128;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.AES;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES;
                KeyLength = 16;
                IvLength = blockSize = 16;
                break;
            case "arcfour128":
                keySizeBits = 128;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.RC4;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour;
                kind = CipherDescriptor.CipherKind.Discard;
                KeyLength = 16;
                blockSize = 1;
                break;
            case "arcfour128-drop1536":
                keySizeBits = 128;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.RC4;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour;
                kind = CipherDescriptor.CipherKind.Discard;
                KeyLength = 16;
                blockSize = 1;
                break;
            case "arcfour256":
                keySizeBits = 256;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.RC4;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour;
                kind = CipherDescriptor.CipherKind.Discard;
                KeyLength = 32;
                blockSize = 1;
                break;
            case "blowfish-cbc":
            case "blowfish-ctr":
                keySizeBits = 128;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.Blowfish;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.Blowfish;
                KeyLength = 16;
                IvLength = blockSize = 8;
                break;
            case "twofish256-cbc":
            case "twofish256-ctr":
            case "twofish-cbc":
                keySizeBits = 256;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.Twofish;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.Twofish;
                KeyLength = 32;
                IvLength = blockSize = 16;
                break;
            case "twofish192-cbc":
            case "twofish192-ctr":
                keySizeBits = 192;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.Twofish;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.Twofish;
                KeyLength = 24;
                IvLength = blockSize = 16;
                break;
            case "twofish128-cbc":
            case "twofish128-ctr":
                keySizeBits = 128;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.Twofish;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.Twofish;
                KeyLength = 16;
                IvLength = blockSize = 16;
                break;
            // The GCM and chacha20 cases return early, so the mode selection below is skipped and
            // cipherMode is never assigned. These AES names use a 12-byte IV while the block size
            // stays 16.
            case "aes128-gcm@openssh.com":
                keySizeBits = 128;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.AES;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES;
                KeyLength = 16;
                blockSize = 16;
                IvLength = 12;
                kind = CipherDescriptor.CipherKind.Gcm;
                return;
            case "aes256-gcm@openssh.com":
                keySizeBits = 256;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.AES;
                algorithmId = Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES;
                KeyLength = 32;
                blockSize = 16;
                IvLength = 12;
                kind = CipherDescriptor.CipherKind.Gcm;
                return;
            case "chacha20-poly1305@openssh.com":
                keySizeBits = 256;
                encryptionAlgorithm = Rebex.Net.SshEncryptionAlgorithm.Chacha20Poly1305;
                algorithmId = (Rebex.Security.Cryptography.SymmetricKeyAlgorithmId)(-1);
                // A 64-byte key with no IV and a 1-byte block size.
                KeyLength = 64;
                blockSize = 1;
                IvLength = 0;
                kind = CipherDescriptor.CipherKind.Gcm;
                return;
            default:
                return;
        }

        // A "ctr" suffix gives the Counter kind over ECB; arcfour also uses ECB; every other
        // recognised name, such as "twofish-cbc", uses CBC.
        if (name.EndsWith("ctr"))
        {
            kind = CipherDescriptor.CipherKind.Counter;
            cipherMode = System.Security.Cryptography.CipherMode.ECB;
        }
        else if (algorithmId == Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour)
            cipherMode = System.Security.Cryptography.CipherMode.ECB;
        else
            cipherMode = System.Security.Cryptography.CipherMode.CBC;
    }

    /// <summary>
    /// For the Gcm kind, AES gets a GCM decryptor built from key with 16-byte block and tag, and iv
    /// is passed to EncryptedPacketReader. Any other Gcm-kind algorithm, here only
    /// chacha20-poly1305, gets AeadDecryptCipher with the key alone. Otherwise each call builds a
    /// fresh hash and transform for the wrapper it returns.
    /// </summary>
    internal PacketCipher CreateCryptoStream(PacketCipher inner, MacDescriptor mac, bool compressed)
    {
        switch (kind)
        {
            case CipherDescriptor.CipherKind.Gcm:
                switch (algorithmId)
                {
                    case Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES:
                        var decryptor = CipherEngineFactory.CreateGcmDecryptor(key, blockSize, GcmTagSize);
                        return new EncryptedPacketReader(inner, decryptor, iv, compressed);
                    default:
                        return new AeadDecryptCipher(inner, key, compressed);
                }

            default:
                // The EncryptThenMac flag chooses the stream wrapper; otherwise the block wrapper
                // is used.
                if (mac.EncryptThenMac)
                    return new DecompressedStreamCipher(inner, mac.CreateHash(), CreateTransform(), compressed);
                return new DecompressedBlockCipher(inner, mac.CreateHash(), CreateTransform(), compressed);
        }
    }

    /// <summary>
    /// Builds the same way as CreateCryptoStream but with the GCM encryptor and the
    /// Encrypt/Compressed wrapper classes. It passes limit through unchanged, including null.
    /// </summary>
    internal PacketCipher CreateBoundedCryptoStream(PacketCipher inner, MacDescriptor mac, int? limit)
    {
        switch (kind)
        {
            case CipherDescriptor.CipherKind.Gcm:
                switch (algorithmId)
                {
                    case Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES:
                        var encryptor = CipherEngineFactory.CreateGcmEncryptor(key, blockSize, GcmTagSize);
                        return new CounterModeCipher(inner, encryptor, iv, limit);
                    default:
                        return new AeadEncryptCipher(inner, key, limit);
                }

            default:
                if (mac.EncryptThenMac)
                    return new CompressedStreamCipher(inner, mac.CreateHash(), CreateTransform(), limit);
                return new CompressedBlockCipher(inner, mac.CreateHash(), CreateTransform(), limit);
        }
    }
}
