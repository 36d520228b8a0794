/// <exclude/>
/// <summary>
/// SSH2 packets send/receive methods.
/// Implements common handling of sequence numbers.
/// </summary>
internal abstract class PacketCipher
{
    /// <exclude/>
    /// <summary>
    /// Gets the value of 'sequence number'.
    /// </summary>
    public abstract int SequenceNumber { get; }

    /// <exclude/>
    /// <summary>
    /// Decodes the first block of the received SSH2 packet.
    /// </summary>
    public abstract int BeginPacket(byte[] buffer);

    /// <exclude/>
    /// <summary>
    /// Decodes the packet header.
    /// </summary>
    public abstract int ReadPacketLength(byte[] buffer);

    /// <exclude/>
    /// <summary>
    /// Decodes the SSH2 packet data.
    /// </summary>
    public abstract int DecryptPacket(byte[] buffer, out byte[] dest);

    /// <exclude/>
    /// <summary>
    /// Encodes the specified SSH2 packet.
    /// </summary>
    /// <param name="data">Message data.</param>
    /// <param name="dataSize">Message size.</param>
    /// <param name="dest">Destination for the encoded message.</param>
    /// <returns>Number of bytes written.</returns>
    public abstract int EncryptPacket(byte[] data, int dataSize, byte[] dest);

    /// <exclude/>
    /// <summary>
    /// Gets the required block size. Value 0 means any size of block is allowed.
    /// </summary>
    public abstract int BlockSize { get; }

    /// <exclude/>
    /// <summary>
    /// Frees resources.
    /// </summary>
    public virtual void ReleaseResources()
    {
    }

    /// <exclude/>
    /// <summary>
    /// Enables compression for subsequent packets, if configured.
    /// </summary>
    public virtual void MarkFinalBlock()
    {
    }
}
