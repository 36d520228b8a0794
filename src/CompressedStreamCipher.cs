using System;
using System.Security.Cryptography;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Encodes SSH2 packets using Encrypt-then-MAC method.
/// </summary>
internal class CompressedStreamCipher : CompressingCipherBase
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
    public CompressedStreamCipher(PacketCipher baseStream, IHashAlgorithm hash, ICryptoTransform cryptoTransform, int? compressionLevel) : base(baseStream, hash, compressionLevel)
    {
        transform = cryptoTransform;
        macSize = hash.HashSize / 8;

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

        // Encrypt-then-MAC: the length stays in clear text and only the rest is encrypted.
        transform.TransformBlock(dest, 4, packetLength, dest, 4);

        // The MAC covers the clear length and the encrypted data.
        var mac = ComputeMac(dest, 0, 4 + packetLength);
        mac.CopyTo(dest, 4 + packetLength);

        // Here packetLength leaves out the 4 length bytes, unlike in the block cipher form.
        return 4 + packetLength + macSize;
    }

    /// <exclude/>
    /// <summary>
    /// Computes the padding for the specified data buffer. Does nothing since data
    /// is already encoded. Only returns new packet size.
    /// </summary>
    private int WritePadding(byte[] buffer, int dataSize)
    {
        // compute correct aligned packet length
        var packetLength = (dataSize / blockSize + 1) * blockSize;

        // compute padding
        var paddingSize = packetLength - dataSize - 1;
        // At least 4 bytes of padding are required.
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

        ByteArrayUtilities.WriteInt32BigEndian(buffer, 0, length); // 4 bytes length + 1 byte padding + data + padding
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
