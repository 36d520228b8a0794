/*
 * Wraps a private key in a two-part structure, an algorithm identifier followed by the encrypted
 * bytes, and opens it again with a password. The encrypting constructor uses PBKDF2 with a random
 * salt and 2048 iterations. It nests a Pbkdf2Parameters inside a PbeParameters together with the
 * cipher, encrypts the DER form of the PrivateKeyInfo and stores the result. Decrypt matches the
 * stored OID to a cipher and to one of three key-derivation schemes, then derives the key (and,
 * for two schemes, the IV) from the password and salt, decrypts the data and strips the padding.
 * The IAsn1Node members decode and encode the two-element sequence, and Close2 requires both
 * parts.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class EncryptedPrivateKeyInfo : IAsn1Node
{
    /// <summary>
    /// Selects the derivation that Decrypt runs. Pbkdf1 splits 16 bytes from BcryptPbkdf into a key
    /// and an IV. Pkcs12 derives the key and the IV separately, with purposes 1 and 2. Pbkdf2
    /// derives only the key through Rfc2898DeriveBytes.
    /// </summary>
    private enum CipherScheme
    {
        Pbkdf1 = 0,
        Pbkdf2 = 1,
        Pkcs12 = 2,
    }

    private AlgorithmIdentifier _encryptionAlgorithm;
    /// <summary>
    /// Holds the result of Copy(), so that callers of EncryptionAlgorithm get that object instead
    /// of the field that Decrypt reads. It is made on first access and reused after that.
    /// </summary>
    private AlgorithmIdentifier _encryptionAlgorithmCopy;
    private readonly OctetStringValue _encryptedData;
    private bool _complete;

    public AlgorithmIdentifier EncryptionAlgorithm
    {
        get
        {
            // Stays null until decoding reaches the first element or the encrypting constructor
            // runs.
            if (this._encryptionAlgorithm == null)
            {
                return null;
            }
            if (this._encryptionAlgorithmCopy == null)
            {
                this._encryptionAlgorithmCopy = this._encryptionAlgorithm.Copy();
            }
            return this._encryptionAlgorithmCopy;
        }
    }

    public EncryptedPrivateKeyInfo()
    {
        this._encryptedData = new OctetStringValue();
    }

    public EncryptedPrivateKeyInfo(PrivateKeyInfo privateKey, string password, ObjectIdentifier cipherOid)
    {
        using (var cipher = new SymmetricCryptoSettings(cipherOid.Value))
        {
            // The salt is as long as one cipher block in bytes; a 128-bit block gives a 16-byte
            // salt.
            byte[] salt = FeatureFlags2.GetRandomBytes(cipher.BlockSize / 8);
            int iterations = 2048;
            var keyDerivation = new Rfc2898DeriveBytes(password, salt, iterations);
            // The key comes from the password through PBKDF2, while the IV is random; only the
            // salt and iteration count are stored, so Decrypt must derive the same key from the
            // same values.
            cipher.GenerateKey(keyDerivation);
            cipher.GenerateRandomIv();
            var kdfParameters = new Pbkdf2Parameters(salt, iterations);
            var kdfAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(80005)), DerWriter.Encode(kdfParameters));
            var encryptionScheme = new AlgorithmIdentifier(cipher);
            var pbeParameters = new PbeParameters(kdfAlgorithm, encryptionScheme);
            // The outer OID looked up here is the one that Decrypt tests for its PbeParameters
            // branch, so the two methods must stay in step.
            this._encryptionAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(80047)), DerWriter.Encode(pbeParameters));
            byte[] data = DerWriter.Encode(privateKey);
            ICryptoTransform encryptor = cipher.CreateEncryptor();
            data = encryptor.TransformFinalBlock(data, 0, data.Length);
            this._encryptedData = new OctetStringValue(data);
        }
    }

    public byte[] Decrypt(string password)
    {
        HashingAlgorithmId hashAlgorithm = HashingAlgorithmId.SHA1;
        SymmetricCryptoSettings cipher = null;
        // Branches that set no scheme fall back to Pkcs12 with SHA-1, and blockSize stays at 64
        // unless a branch sets it to 8.
        CipherScheme scheme = CipherScheme.Pkcs12;
        int keySize = 64;
        int blockSize = 64;
        string cipherName = null;
        // Starts as the outer parameters; the PbeParameters branch swaps in the inner
        // key-derivation parameters. This lets the single Pbkdf2Parameters decode below read a
        // salt and an iteration count in every branch.
        byte[] parameters = this._encryptionAlgorithm.Parameters;
        string oid = this._encryptionAlgorithm.Oid.Value;

        if (oid == StringLookup.GetString(80217))
        {
            cipherName = StringLookup.GetString(11672);
            scheme = CipherScheme.Pbkdf1;
        }
        else if (oid == StringLookup.GetString(80047))
        {
            cipherName = null;
            var pbeParameters = new PbeParameters();
            Asn1DecodingStream.Decode(pbeParameters, parameters);
            // Only the one key-derivation OID is accepted inside the nested set; any other throws.
            if (pbeParameters.KeyDerivation.Oid.Value != StringLookup.GetString(80005))
            {
                throw new CryptographicException(StringLookup.GetString(80307));
            }
            parameters = pbeParameters.KeyDerivation.Parameters;
            // The cipher's settings come from the encryption-scheme identifier. Padding is turned
            // off because RemovePadding strips it after decryption.
            cipher = pbeParameters.EncryptionScheme.GetSymmetricKeyParameters();
            cipher.Padding = PaddingMode.None;
            scheme = CipherScheme.Pbkdf2;
            keySize = cipher.KeySize;
        }
        else if (oid == StringLookup.GetString(80195))
        {
            hashAlgorithm = HashingAlgorithmId.MD5;
            cipherName = StringLookup.GetString(11672);
            scheme = CipherScheme.Pbkdf1;
        }
        else if (oid == StringLookup.GetString(80238))
        {
            hashAlgorithm = HashingAlgorithmId.MD5;
            cipherName = StringLookup.GetString(11668);
            scheme = CipherScheme.Pbkdf1;
        }
        else if (oid == StringLookup.GetString(80153))
        {
            cipherName = StringLookup.GetString(11668);
            scheme = CipherScheme.Pbkdf1;
        }
        else if (oid == StringLookup.GetString(80131))
        {
            cipherName = StringLookup.GetString(82015);
            keySize = 128;
            blockSize = 8;
        }
        else if (oid == StringLookup.GetString(80171))
        {
            cipherName = StringLookup.GetString(82015);
            keySize = 40;
            blockSize = 8;
        }
        else if (oid == StringLookup.GetString(80339))
        {
            cipherName = StringLookup.GetString(11668);
            keySize = 128;
        }
        else if (oid == StringLookup.GetString(80379))
        {
            cipherName = StringLookup.GetString(11668);
            keySize = 40;
        }
        else if (oid == StringLookup.GetString(80355))
        {
            cipherName = StringLookup.GetString(11677);
            keySize = 192;
        }
        else if (oid == StringLookup.GetString(80267))
        {
            cipherName = StringLookup.GetString(11677);
            keySize = 128;
        }
        else
        {
            // An OID that no branch recognises throws, with that OID placed into the message.
            var formatArguments = new object[] { this._encryptionAlgorithm.Oid.Value };
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(80461), formatArguments));
        }

        // Every branch except the PbeParameters one builds its cipher here in CBC mode without
        // padding, using the chosen name and sizes. For example, the branch that sets keySize 40
        // gets KeySize 40 and BlockSize 64.
        if (cipher == null)
        {
            cipher = new SymmetricCryptoSettings(cipherName);
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.None;
            cipher.KeySize = keySize;
            cipher.BlockSize = blockSize;
        }

        var kdfParameters = new Pbkdf2Parameters();
        Asn1DecodingStream.Decode(kdfParameters, parameters);
        byte[] salt = kdfParameters.GetSalt();
        int iterations = kdfParameters.IterationCount;

        switch (scheme)
        {
            case CipherScheme.Pbkdf1:
                var pbkdf1 = new BcryptPbkdf(hashAlgorithm, password, salt, iterations);
                // 16 bytes are derived: bytes 0 to 7 become the key and bytes 8 to 15 become the
                // IV. These branches therefore always use an 8-byte key, whatever keySize holds.
                byte[] keyMaterial = pbkdf1.GetBytes(16);
                byte[] key = new byte[8];
                byte[] iv = new byte[8];
                Buffer.BlockCopy(keyMaterial, 0, key, 0, 8);
                Buffer.BlockCopy(keyMaterial, 8, iv, 0, 8);
                cipher.SetKey(key);
                cipher.SetIv(iv);
                break;
            case CipherScheme.Pkcs12:
                // The final argument picks what material is derived: 1 for the key and 2 for the
                // IV. Both come from the same password, salt and iteration count.
                var keyDerivation = new Pkcs12KeyDerivation2(hashAlgorithm, password, salt, iterations, 1);
                var ivDerivation = new Pkcs12KeyDerivation2(hashAlgorithm, password, salt, iterations, 2);
                cipher.GenerateKey(keyDerivation);
                cipher.GenerateIv(ivDerivation);
                break;
            case CipherScheme.Pbkdf2:
                var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations);
                // Only the key is derived here; the IV stays as GetSymmetricKeyParameters set it
                // up.
                cipher.GenerateKey(pbkdf2);
                break;
        }

        byte[] data = this._encryptedData.Content;
        ICryptoTransform decryptor = cipher.CreateDecryptor();
        data = decryptor.TransformFinalBlock(data, 0, data.Length);
        // The padding is removed using the block length in bytes; a 64-bit block gives 8.
        return PrivateKeyInfo.RemovePadding(data, data.Length, cipher.BlockSize / 8);
    }

    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
    {
        // Position 0 creates a fresh identifier for the decoder to fill. Position 1 is the
        // encrypted data and marks the structure complete, and any later element gets null.
        switch (index)
        {
            case 0:
                this._encryptionAlgorithm = new AlgorithmIdentifier();
                return this._encryptionAlgorithm;
            case 1:
                this._complete = true;
                return this._encryptedData;
        }
        return null;
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        // Each missing part throws its own message: first the identifier, then the encrypted data.
        if (this._encryptionAlgorithm == null)
        {
            throw new CryptographicException(StringLookup.GetString(80447));
        }
        if (!this._complete)
        {
            throw new CryptographicException(StringLookup.GetString(80580));
        }
    }

    void IAsn1Node.Accept(DerWriter writer)
    {
        // Writes the identifier and then the data, the order AddChild expects when reading.
        var items = new IAsn1Node[2];
        items[0] = this._encryptionAlgorithm;
        items[1] = this._encryptedData;
        writer.WriteSequenceItems(items);
    }
}
