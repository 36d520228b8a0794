/// <exclude/>
/// <summary>
/// Common base for Encryptor and Decryptor.
/// </summary>
internal abstract class MacPacketCipherBase : PacketCipher
{
    #region Fields – read-only

    private readonly IHashAlgorithm macAlgorithm;
    #endregion


    #region Fields

    private int sequenceNumber;

    private readonly byte[] sequenceBuffer = new byte[4];

    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes new instance.
    /// </summary>
    public MacPacketCipherBase(PacketCipher baseStream, IHashAlgorithm auth)
    {
        // Continues the count of the cipher that came before, so the numbering stays unbroken
        // across rekeying.
        sequenceNumber = baseStream.SequenceNumber;
        macAlgorithm = auth;
    }

    #endregion


    #region Methods

    /// <exclude/>
    /// <summary>
    /// Gets the value of 'sequence number'.
    /// </summary>
    public override int SequenceNumber => sequenceNumber;

    /// <exclude/>
    /// <summary>
    /// Increments sequence number.
    /// </summary>
    protected void IncrementSequence() => sequenceNumber++;

    /// <exclude/>
    /// <summary>
    /// Computes MAC.
    /// </summary>
    protected byte[] ComputeMac(byte[] data, int offset, int count)
    {
        // Incremented before hashing, so the first MAC covers the successor of the inherited
        // number. Each call both consumes a number and uses it.
        sequenceNumber++;

        ByteArrayUtilities.WriteInt32BigEndian(sequenceBuffer, 0, sequenceNumber);

        macAlgorithm.Reset();
        // The MAC covers the 32-bit big-endian sequence number, then the packet.
        macAlgorithm.HashCore2(sequenceBuffer, 0, 4);
        macAlgorithm.HashCore2(data, offset, count);

        return macAlgorithm.HashFinal2();
    }

    /// <exclude/>
    /// <summary>
    /// Frees resources.
    /// </summary>
    public override void ReleaseResources()
    {
        macAlgorithm?.Dispose();

        base.ReleaseResources();
    }
    #endregion
}
