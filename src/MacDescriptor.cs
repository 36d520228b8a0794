/// <summary>
/// Holds the settings of one SSH MAC algorithm and builds keyed HMAC hash objects from them. The
/// constructor fixes the name, hash id, digest and truncated lengths, and the encrypt-then-MAC
/// flag. Key is set separately and must be in place before CreateHash is called. When the two
/// lengths differ, CreateHash wraps the HMAC in TruncatedHash, which feeds all input to the full
/// HMAC and shortens only its final output.
/// </summary>
internal class MacDescriptor
{
    private string algorithmName;
    private Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm;
    private Rebex.Net.SshMacAlgorithm macAlgorithm;
    private int digestLength;
    private int truncatedLength;
    private bool encryptThenMac;
    private byte[] key;

    public string AlgorithmName
    {
        get { return algorithmName; }
        private set { algorithmName = value; }
    }

    public Rebex.Security.Cryptography.HashingAlgorithmId HashAlgorithm
    {
        get { return hashAlgorithm; }
        private set { hashAlgorithm = value; }
    }

    public Rebex.Net.SshMacAlgorithm MacAlgorithm
    {
        get { return macAlgorithm; }
        private set { macAlgorithm = value; }
    }

    public int DigestLength
    {
        get { return digestLength; }
        private set { digestLength = value; }
    }

    public int TruncatedLength
    {
        get { return truncatedLength; }
        private set { truncatedLength = value; }
    }

    public bool EncryptThenMac
    {
        get { return encryptThenMac; }
        private set { encryptThenMac = value; }
    }

    public byte[] Key
    {
        get { return key; }
        set { key = value; }
    }

    public MacDescriptor(string name, Rebex.Security.Cryptography.HashingAlgorithmId hashId, Rebex.Net.SshMacAlgorithm macId, int digestSize, int truncatedSize, bool etm)
    {
        this.AlgorithmName = name;
        HashAlgorithm = hashId;
        MacAlgorithm = macId;
        DigestLength = digestSize;
        TruncatedLength = truncatedSize;
        EncryptThenMac = etm;
    }

    /// <summary>
    /// Each call returns a new HMAC object keyed with the current Key. For example, with
    /// DigestLength 20 and TruncatedLength 12, the result yields 12-byte MACs.
    /// </summary>
    public IHashAlgorithm CreateHash()
    {
        var computer = new HashComputer2(HashAlgorithm);
        computer.State = ChannelMode.Hmac;

        computer.SetKey(Key);
        IHashAlgorithm hash = computer.CreateHashTransform();
        // When the lengths are equal, the HMAC is returned without a wrapper.
        if (DigestLength != TruncatedLength)
            hash = new TruncatedHash(hash, TruncatedLength);
        return hash;
    }

    /// <summary>
    /// Reset and Dispose are forwarded, so disposing the wrapper disposes the inner hash.
    /// </summary>
    private class TruncatedHash : IHashAlgorithm, System.IDisposable
    {
        private readonly IHashAlgorithm inner;

        private readonly int length;

        public TruncatedHash(IHashAlgorithm innerHash, int truncatedLength)
        {
            this.inner = innerHash;
            this.length = truncatedLength;
        }

        int IHashAlgorithm.HashSize
        {
            // Reports the truncated size in bits, so 12 bytes gives 96.
            get { return length * 8; }
        }

        void IHashAlgorithm.HashCore2(byte[] buffer, int offset, int count)
        {
            inner.HashCore2(buffer, offset, count);
        }

        byte[] IHashAlgorithm.HashFinal2()
        {
            byte[] full = inner.HashFinal2();

            byte[] truncated = new byte[length];
            // Keeps the leading length bytes of the full digest; Array.Copy throws if length
            // exceeds the inner digest size.
            System.Array.Copy(full, 0, truncated, 0, length);
            return truncated;
        }

        void IHashAlgorithm.Reset()
        {
            inner.Reset();
        }

        void System.IDisposable.Dispose()
        {
            inner.Dispose();
        }
    }
}
