/*
 * Expands a secret and seed into bytes with rounds of nested hashes. Round n hashes n salt bytes,
 * the secret and the seed with SHA-1, then hashes the secret and that digest with MD5 and appends
 * the 16-byte result. Output is buffered, so bytes left over from one GetBytes call start the
 * next, and Reset restarts from round 1.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Derived bytes based on the MD5 and SHA-1 algorithms according to the SSLv3 specification suite.
/// </summary>
/// <threadsafety static="false" instance="false" />
internal class Ssl3DeriveBytes : DeriveBytes
{
    private byte[] baseSeed;
    private byte[] baseSecret;
    private IHashAlgorithm md5;
    private IHashAlgorithm sha1;
    private int round;
    private byte[] salt;
    private ByteBuffer ssl30Stream = new ByteBuffer();

    public Ssl3DeriveBytes(byte[] secret, byte[] seed)
    {
        this.baseSecret = secret;
        this.baseSeed = seed;
        this.md5 = new HashComputer2(HashingAlgorithmId.MD5).CreateHashTransform();
        this.sha1 = new HashComputer2(HashingAlgorithmId.SHA1).CreateHashTransform();
        this.salt = new byte[26];
        this.Reset();
    }

    public override void Reset()
    {
        this.ssl30Stream.Clear();
        this.round = 1;
    }

    public override byte[] GetBytes(int count)
    {
        while (this.ssl30Stream.Length < count)
        {
            // Round n fills n salt bytes with 64 + n; for example, round 2 gives two bytes of 66.
            // The 26-byte salt allows 26 rounds, or 416 bytes, between Resets.
            for (int i = 0; i < this.round; i++)
                this.salt[i] = (byte)(64 + this.round);

            this.sha1.Reset();
            this.sha1.HashCore2(this.salt, 0, this.round);
            this.sha1.HashCore2(this.baseSecret, 0, this.baseSecret.Length);
            this.sha1.HashCore2(this.baseSeed, 0, this.baseSeed.Length);

            this.md5.Reset();
            this.md5.HashCore2(this.baseSecret, 0, this.baseSecret.Length);
            this.md5.HashCore2(this.sha1.HashFinal2(), 0, 20);
            this.ssl30Stream.Write(this.md5.HashFinal2(), 0, 16);
            this.round++;
        }

        byte[] bytes = this.ssl30Stream.GetBytes(0, count);
        this.ssl30Stream.DiscardPrefix(count);
        return bytes;
    }

    public void Close()
    {
    }
}
