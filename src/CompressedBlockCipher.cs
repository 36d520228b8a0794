using System;
using System.Security.Cryptography;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Encodes SSH2 packets using a block cipher and MAC.
/// </summary>
internal class CompressedBlockCipher : CompressingCipherBase
{
    #region Fields – read-only

    private readonly ICryptoTransform transform;

    private readonly int blockSize, macSize;
    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public CompressedBlockCipher(PacketCipher baseStream, IHashAlgorithm hash, ICryptoTransform cryptoTransform, int? compressionLevel) : base(baseStream, hash, compressionLevel)
    {
        transform = cryptoTransform;
        // HashSize is in bits; for example 256 gives 32 MAC bytes.
        macSize = hash.HashSize / 8;

        // SSH requires a block size of at least 8 even for ciphers with smaller blocks.
        blockSize = Math.Max(transform.InputBlockSize, 8);
    }

    #endregion


    #region Methods

    /// <exclude/>
    /// <summary>
    /// Encodes the specified SSH2 packet.
    /// </summary>
    public override int EncryptPacket(byte[] data, int dataSize, byte[] dest)
    {
        var size = CompressPacket(data, dataSize, dest);

        var packetLength = WritePadding(dest, size);
        // Encrypt-and-MAC: the MAC is computed over the plain packet, before encryption.
        var mac = ComputeMac(dest, 0, packetLength);
        mac.CopyTo(dest, packetLength);
        // Encrypts length, padding byte, payload and padding, but not the MAC that follows them.
        transform.TransformBlock(dest, 0, packetLength, dest, 0);
        return packetLength + macSize;
    }

    /// <exclude/>
    /// <summary>
    /// Computes the padding for the specified data buffer. Does nothing since data
    /// is already encoded. Only returns new packet size.
    /// </summary>
    private int WritePadding(byte[] buffer, int dataSize)
    {
        // compute correct aligned packet length
        var packetLength = ((dataSize + 5 - 1) / blockSize + 1) * blockSize;

        // compute padding
        var paddingSize = packetLength - dataSize - 5;
        // At least 4 bytes of padding are required, so one more block is added when fewer remain.
        if (paddingSize < 4)
        {
            packetLength += blockSize;
            paddingSize += blockSize;
        }

        // fill packet header
        var length = dataSize + paddingSize + 1;
        if (length > 16777215)
        {
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(21920), new object[] { length }));
        }

        ByteArrayUtilities.WriteInt32BigEndian(buffer, 0, length); // 5 bytes header + data + padding
        buffer[4] = (byte)paddingSize;

        // randomize padding area
        ByteUtils.FillRandom(buffer, dataSize + 5, paddingSize);

        return packetLength;
    }

    /// <exclude/>
    /// <summary>
    /// Frees resources.
    /// </summary>
    public override void ReleaseResources()
    {
        transform.Dispose();

        base.ReleaseResources();
    }
    #endregion
}
