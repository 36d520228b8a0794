using System;
using Rebex.Security.Cryptography;

/// <summary>
/// The MD5 + SHA1 (SSL2.0) hash algorithm, public implementation of HashAlgorithmTransform class.
/// </summary>
internal class Md5Sha1Hash : IHashAlgorithm, IDisposable
{
    /// <summary>
    /// A null md5 or sha1 field skips that part in every method.
    /// </summary>
    private IHashAlgorithm md5;
    private IHashAlgorithm sha1;

    public int HashSize
    {
        // Reported in bits: 36 bytes, made of 16 from MD5 and 20 from SHA-1.
        get { return 288; }
    }

    public void Reset()
    {
        if (this.md5 != null)
            this.md5.Reset();
        if (this.sha1 != null)
            this.sha1.Reset();
    }

    public void HashCore2(byte[] array, int offset, int count)
    {
        if (this.md5 != null)
            this.md5.HashCore2(array, offset, count);
        if (this.sha1 != null)
            this.sha1.HashCore2(array, offset, count);
    }

    public byte[] Compute()
    {
        // With no SHA-1 part only the 16-byte MD5 result is returned, not the 36-byte layout.
        if (this.sha1 == null)
            return this.md5.Compute();

        byte[] hash = new byte[36];
        Array.Copy(this.md5.Compute(), 0, hash, 0, 16);
        Array.Copy(this.sha1.Compute(), 0, hash, 16, 20);
        return hash;
    }

    public byte[] ComputeSecretDigest(byte[] secret)
    {
        // The result always has 36 bytes; a part whose hash is null stays zero-filled.
        byte[] hash = new byte[36];

        if (this.md5 != null)
        {
            // Handshake mode makes Hmac add the key and inner pad to the running hash at the end,
            // after the message.
            Hmac mac1 = new Hmac(HashingAlgorithmId.MD5, secret, CloseReason.Handshake);
            byte[] subhash = mac1.ComputeHmac(this.md5);
            Array.Copy(subhash, 0, hash, 0, 16);
        }
        if (this.sha1 != null)
        {
            Hmac mac2 = new Hmac(HashingAlgorithmId.SHA1, secret, CloseReason.Handshake);
            byte[] subhash = mac2.ComputeHmac(this.sha1);
            Array.Copy(subhash, 0, hash, 16, 20);
        }

        return hash;
    }

    public void Dispose()
    {
        if (this.md5 != null)
            this.md5.Dispose();
        if (this.sha1 != null)
            this.sha1.Dispose();
    }
}
