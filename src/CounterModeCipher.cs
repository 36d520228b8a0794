/*
 * Builds outgoing SSH packets for an AEAD transform. Each EncryptPacket call places the optionally
 * compressed payload at offset 5 and pads it with WritePadding. It then stamps a per-packet
 * counter into the nonce, passes the plaintext 4-byte length as associated data, encrypts
 * everything after that length and appends the transform's tag. The counter lives in bytes 4 to 11
 * of the nonce array given to the constructor, and that same array is overwritten for every
 * packet.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Encodes SSH packets using an authenticated (GCM) cipher.
/// </summary>
internal class CounterModeCipher : CompressingCipherBase
{
    #region Fields – read-only

    private readonly IEncryptTransform cipher;

    private readonly int blockSize;

    private readonly byte[] nonce;

    private readonly byte[] associatedData;
    #endregion


    #region Fields

    private long invocationCounter;

    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public CounterModeCipher(PacketCipher baseStream, IEncryptTransform encryptTransform, byte[] initialNonce, int? compressionLevel) : base(baseStream, null, compressionLevel)
    {
        cipher = encryptTransform;
        blockSize = Math.Max(((ICryptoTransform)cipher).InputBlockSize, 8);
        nonce = initialNonce;
        // The counter starts from the value already held in the nonce, so the first packet uses
        // the nonce exactly as given.
        invocationCounter = ByteArrayUtilities.ReadInt64BigEndian(initialNonce, 4);
        associatedData = new byte[4];
    }

    #endregion


    #region Methods – overridden

    /// <exclude/>
    /// <summary>
    /// Encodes the specified SSH2 packet.
    /// </summary>
    public override int EncryptPacket(byte[] data, int dataSize, byte[] dest)
    {
        var size = CompressPacket(data, dataSize, dest);

        size = WritePadding(dest, size);

        ByteArrayUtilities.WriteInt64BigEndian(nonce, 4, invocationCounter);
        invocationCounter += 1L;

        cipher.SetNonce(nonce);

        // The length field stays unencrypted but is bound to the tag through the associated data.
        Array.Copy(dest, 0, associatedData, 0, 4);
        cipher.SetAssociatedData(associatedData);

        size = cipher.TransformFinalBlock(dest, 4, size, dest, 4);
        cipher.CopyTag(dest, 4 + size);

        IncrementSequence();

        // The result is 4 plaintext length bytes, then the ciphertext, then the 16-byte tag.
        return size + 4 + 16;
    }

    private int WritePadding(byte[] buffer, int dataSize)
    {
        // With blockSize 16 and dataSize 29, packetLength is 32 and padding is 2. That is below
        // the minimum of 4, so both grow by 16, to 48 and 18.
        var packetLength = (dataSize / blockSize + 1) * blockSize;

        var paddingSize = packetLength - dataSize - 1;
        if (paddingSize < 4)
        {
            packetLength += blockSize;
            paddingSize += blockSize;
        }

        var length = dataSize + paddingSize + 1;
        if (length > 16777215)
        {
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(21920), new object[] { length }));
        }

        ByteArrayUtilities.WriteInt32BigEndian(buffer, 0, length);
        buffer[4] = (byte)paddingSize;
        ByteUtils.FillRandom(buffer, dataSize + 5, paddingSize);

        return packetLength;
    }

    /// <exclude/>
    /// <summary>
    /// Frees resources.
    /// </summary>
    public override void ReleaseResources()
    {
        cipher.Dispose();

        base.ReleaseResources();
    }

    #endregion
}
