/*
 * Feeds the same data to one or two hash transforms. For MD5SHA1, an MD5 and a SHA-1 transform run
 * side by side; for any other supported algorithm, only the md5 field is used. HashFinal2 returns
 * either the single digest or the 16 MD5 bytes followed by the 20 SHA-1 bytes. ComputeSecretDigest
 * instead finishes each running hash through a keyed Hmac in Handshake mode, so the secret and
 * pads are added after the data already hashed.
 */
using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// The MD5 + SHA1 (SSL2.0) hash algorithm, public implementation of HashAlgorithmTransform class.
/// </summary>
internal class Md5Sha1Hash : IHashAlgorithm, IDisposable
{
    private IHashAlgorithm md5;
    private IHashAlgorithm sha1;

    /// <summary>
    /// MD5SHA1 runs both hashes; any other algorithm runs alone in the md5 slot, so HashFinal2
    /// returns its plain digest.
    /// </summary>
    public Md5Sha1Hash(SignatureHashAlgorithm hashAlgorithm)
    {
        switch (hashAlgorithm)
        {
            case SignatureHashAlgorithm.MD5SHA1:
                this.md5 = new HashComputer2(HashingAlgorithmId.MD5).CreateHashTransform();
                this.sha1 = new HashComputer2(HashingAlgorithmId.SHA1).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.MD5:
                this.md5 = new HashComputer2(HashingAlgorithmId.MD5).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.SHA1:
                this.md5 = new HashComputer2(HashingAlgorithmId.SHA1).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.MD4:
                this.md5 = new HashComputer2(HashingAlgorithmId.MD4).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.SHA224:
                this.md5 = new HashComputer2(HashingAlgorithmId.SHA224).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.SHA256:
                this.md5 = new HashComputer2(HashingAlgorithmId.SHA256).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.SHA384:
                this.md5 = new HashComputer2(HashingAlgorithmId.SHA384).CreateHashTransform();
                break;
            case SignatureHashAlgorithm.SHA512:
                this.md5 = new HashComputer2(HashingAlgorithmId.SHA512).CreateHashTransform();
                break;
            default:
                // Algorithms outside the listed ones throw NotSupportedException at construction.
                throw new NotSupportedException();
        }
    }

    public int HashSize
    {
        // 288 bits is the 36-byte combined length.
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

    public byte[] HashFinal2()
    {
        if (this.sha1 == null)
            return this.md5.HashFinal2();

        // Layout: bytes 0-15 come from the md5 field and bytes 16-35 from the sha1 field.
        byte[] hash = new byte[36];
        Array.Copy(this.md5.HashFinal2(), 0, hash, 0, 16);
        Array.Copy(this.sha1.HashFinal2(), 0, hash, 16, 20);
        return hash;
    }

    public byte[] ComputeSecretDigest(byte[] secret)
    {
        byte[] hash = new byte[36];

        if (this.md5 != null)
        {
            // An MD5 Hmac keyed with the secret appends the secret and inner pad to the md5
            // field's running hash, then wraps that digest in the outer hash.
            Hmac mac1 = new Hmac(HashingAlgorithmId.MD5, secret, Ssl3MacMode.Handshake);
            byte[] subhash = mac1.ComputeHmac(this.md5);
            Array.Copy(subhash, 0, hash, 0, 16);
        }
        // Without a sha1 transform, bytes 16-35 of the result stay zero.
        if (this.sha1 != null)
        {
            Hmac mac2 = new Hmac(HashingAlgorithmId.SHA1, secret, Ssl3MacMode.Handshake);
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
