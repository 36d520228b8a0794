/*
 * Expands a secret and seed into any number of bytes with an HMAC chain. Each round replaces the
 * chain value with its HMAC, then emits the HMAC of the new chain value followed by the seed.
 * Blocks go into a buffer, so surplus bytes from one GetBytes call are returned first by the next,
 * and Reset rewinds the chain to the seed.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class PHashDeriveBytes : DeriveBytes
{
    private byte[] chainValue;
    private byte[] seed;
    private IHashAlgorithm hmac;
    private ByteBuffer output;

    public PHashDeriveBytes(HashingAlgorithmId hashAlgorithm, byte[] secret, byte[] seed)
    {
        var computer = new HashComputer2(hashAlgorithm);
        computer.State = ChannelMode.Hmac;
        computer.SetKey(secret);
        this.hmac = computer.CreateHashTransform();
        this.seed = seed;
        this.output = new ByteBuffer();
        this.Reset();
    }

    public override void Reset()
    {
        this.output.Clear();
        this.chainValue = this.seed;
    }

    public override byte[] GetBytes(int count)
    {
        while (this.output.Length < count)
        {
            this.hmac.HashCore2(this.chainValue, 0, this.chainValue.Length);
            this.chainValue = this.hmac.HashFinal2();
            this.hmac.Reset();

            this.hmac.HashCore2(this.chainValue, 0, this.chainValue.Length);
            this.hmac.HashCore2(this.seed, 0, this.seed.Length);
            byte[] block = this.hmac.HashFinal2();
            this.hmac.Reset();
            this.output.Write(block, 0, block.Length);
        }

        byte[] result = this.output.GetBytes(0, count);
        this.output.DiscardPrefix(count);
        return result;
    }

    /// <summary>
    /// The object must not be used to produce bytes after this call.
    /// </summary>
    public void ReleaseResources()
    {
        IHashAlgorithm hash = this.hmac;
        hash.Dispose();
        this.chainValue = null;
        this.seed = null;
    }
}
