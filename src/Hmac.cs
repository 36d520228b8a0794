/*
 * Computes a padded keyed digest over MD5 or SHA-1. The inner hash covers the data plus the key
 * and a 0x36 pad. The outer hash covers the key, a 0x5C pad and the inner digest. In Record mode
 * the key and inner pad go in before the data streamed through HashCore2; in other modes
 * ComputeHmac appends them after the data already in the supplied hash. HashFinal2 finalizes the
 * inner hash, and Reset drops it for a new message.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Implements a version of the HMAC hash function.
/// </summary>
internal class Hmac : IHashAlgorithm, IDisposable
{
    private IHashAlgorithm inner;
    private HashingAlgorithmId algorithm;
    private byte[] innerPad;
    private byte[] outerPad;
    private Ssl3MacMode mode;
    private byte[] key;
    private int hashSize;

    public int HashSize
    {
        get { return this.hashSize; }
        private set { this.hashSize = value; }
    }

    public Hmac(HashingAlgorithmId hashAlg, Ssl3MacMode mode) : this(hashAlg, null, mode)
    {
    }

    public Hmac(HashingAlgorithmId hashAlg, byte[] key, Ssl3MacMode mode)
    {
        int auBlocksize;
        switch (hashAlg)
        {
            case HashingAlgorithmId.SHA1:
                // Pad lengths are 40 bytes for SHA-1 and 48 for MD5; HashSize is in bits (160 and
                // 128).
                auBlocksize = 40;
                this.HashSize = 160;
                break;
            case HashingAlgorithmId.MD5:
                auBlocksize = 48;
                this.HashSize = 128;
                break;
            default:
                throw new ArgumentException(StringLookup.GetString(31575));
        }

        this.algorithm = hashAlg;

        this.mode = mode;

        this.innerPad = new byte[auBlocksize];
        this.outerPad = new byte[auBlocksize];
        for (int i = 0; i < auBlocksize; i++)
        {
            this.innerPad[i] = 0x36;
            this.outerPad[i] = 0x5C;
        }

        if (key != null)
        {
            this.key = (byte[])key.Clone();
        }
        else
        {
            // Without a key, a fresh 64-byte random key is generated, so two instances built this
            // way give different digests.
            RandomNumberGenerator rg = FeatureFlags2.CreateRandomGenerator();
            this.key = new byte[64];
            rg.GetBytes(this.key);
        }
    }

    public void Reset()
    {
        this.inner = null;
    }

    public void HashCore2(byte[] array, int offset, int count)
    {
        if (this.inner == null)
        {
            // The inner hash is created lazily on the first data, which is where Record mode
            // inserts its key and pad prefix.
            this.inner = new HashComputer2(this.algorithm).CreateHashTransform();

            if (this.mode == Ssl3MacMode.Record)
            {
                this.inner.HashCore2(this.key, 0, this.key.Length);
                this.inner.HashCore2(this.innerPad, 0, this.innerPad.Length);
            }
        }
        this.inner.HashCore2(array, offset, count);
    }

    public byte[] HashFinal2()
    {
        if (this.inner == null)
            this.HashCore2(new byte[0], 0, 0);
        return this.ComputeHmac(this.inner);
    }

    public byte[] ComputeHmac(IHashAlgorithm mac)
    {
        if (this.mode != Ssl3MacMode.Record)
        {
            mac.HashCore2(this.key, 0, this.key.Length);
            mac.HashCore2(this.innerPad, 0, this.innerPad.Length);
        }

        IHashAlgorithm outer = new HashComputer2(this.algorithm).CreateHashTransform();
        outer.HashCore2(this.key, 0, this.key.Length);
        outer.HashCore2(this.outerPad, 0, this.outerPad.Length);
        byte[] auResult = mac.HashFinal2();
        outer.HashCore2(auResult, 0, auResult.Length);

        byte[] auFinal = outer.HashFinal2();

        outer.Dispose();

        return auFinal;
    }

    public void Dispose()
    {
        if (this.inner != null)
            this.inner.Dispose();
    }
}
