/*
 * Produces TLS-style key material from a secret, an ASCII label and a seed. The label bytes are
 * prepended to the seed. Then either one PHashDeriveBytes stream is used (SHA-256, 384 or 512),
 * or, for MD5SHA1, two streams keyed with halves of the secret are XORed together. Reset and
 * GetBytes follow the same choice, so output continues across GetBytes calls until Reset rewinds
 * it.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Derived bytes based on SHA-256/384/512, SHA-1 and MD5 algorithms, according to TLS 1.2.
/// </summary>
/// <threadsafety static="false" instance="false" />
internal class CombinedPrfDeriveBytes : DeriveBytes
{
    private SignatureHashAlgorithm hashAlgorithm;
    private PHashDeriveBytes hashProvider;
    private PHashDeriveBytes md5Provider;
    private PHashDeriveBytes sha1Provider;

    public CombinedPrfDeriveBytes(SignatureHashAlgorithm hashAlgorithm, byte[] secret, string label, byte[] seed)
    {
        this.hashAlgorithm = hashAlgorithm;
        byte[] labeledSeed = TextEncodings.AsciiEncoding.GetBytes(label);
        byte[] accumulatedSeed = new byte[labeledSeed.Length + seed.Length];
        Array.Copy(labeledSeed, 0, accumulatedSeed, 0, labeledSeed.Length);
        Array.Copy(seed, 0, accumulatedSeed, labeledSeed.Length, seed.Length);

        if (this.hashAlgorithm != SignatureHashAlgorithm.MD5SHA1)
        {
            HashingAlgorithmId algorithm;
            switch (hashAlgorithm)
            {
                case SignatureHashAlgorithm.SHA256:
                    algorithm = HashingAlgorithmId.SHA256;
                    break;

                case SignatureHashAlgorithm.SHA384:
                    algorithm = HashingAlgorithmId.SHA384;
                    break;

                case SignatureHashAlgorithm.SHA512:
                    algorithm = HashingAlgorithmId.SHA512;
                    break;

                default:
                    // Any other algorithm is rejected at construction with an internal-error
                    // alert, so every non-MD5SHA1 instance has a hashProvider.
                    throw new TlsException(AlertCode.InternalError, StringLookup.GetString(31575));
            }

            this.hashProvider = new PHashDeriveBytes(algorithm, secret, accumulatedSeed);
        }
        else
        {
            // For odd lengths the halves overlap by one byte: a 5-byte secret gives halfCount 3,
            // with secret1 = bytes 0..2 and secret2 = bytes 2..4.
            int halfCount = (secret.Length + 1) / 2;

            byte[] secret1 = new byte[halfCount];
            byte[] secret2 = new byte[halfCount];

            Array.Copy(secret, 0, secret1, 0, halfCount);
            Array.Copy(secret, secret.Length - halfCount, secret2, 0, halfCount);

            // md5Provider is keyed with the front half and sha1Provider with the back half, both
            // over the same labeled seed.
            this.md5Provider = new PHashDeriveBytes((HashingAlgorithmId)65543, secret1, accumulatedSeed);
            this.sha1Provider = new PHashDeriveBytes(HashingAlgorithmId.SHA1, secret2, accumulatedSeed);
        }
    }

    public override void Reset()
    {
        switch (this.hashAlgorithm)
        {
            case SignatureHashAlgorithm.MD5SHA1:
                this.md5Provider.Reset();
                this.sha1Provider.Reset();
                break;

            default:
                if (this.hashProvider != null)
                    this.hashProvider.Reset();
                break;
        }
    }

    public override byte[] GetBytes(int cb)
    {
        switch (this.hashAlgorithm)
        {
            case SignatureHashAlgorithm.MD5SHA1:
                {
                    // Both streams advance by cb bytes and are combined byte for byte by XOR, so
                    // they stay in step across calls.
                    byte[] out1 = this.md5Provider.GetBytes(cb);
                    byte[] out2 = this.sha1Provider.GetBytes(cb);
                    byte[] result = new byte[cb];
                    for (int i = 0; i < cb; i++)
                    {
                        result[i] = (byte)(out1[i] ^ out2[i]);
                    }
                    return result;
                }
            default:
                return this.hashProvider.GetBytes(cb);
        }
    }

    public void Close()
    {
    }
}
