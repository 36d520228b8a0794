using System;

/// <exclude/>
/// <summary>
/// Encodes SSH2 packets using ChaCha20-Poly1305 cipher.
/// </summary>
internal class AeadEncryptCipher : CompressingCipherBase
{
    #region Fields – read-only

    private readonly byte[] headerKey;

    private readonly byte[] mainKey;

    private readonly byte[] nonce;

    private readonly byte[] polyKey;
    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public AeadEncryptCipher(PacketCipher baseStream, byte[] key, int? compressionLevel) : base(baseStream, null, compressionLevel)
    {
        // The 64-byte key is split in two: the second half encrypts only the length, the first
        // half the packet and the Poly1305 key.
        headerKey = new byte[32];
        mainKey = new byte[32];
        Array.Copy(key, 32, headerKey, 0, 32);
        Array.Copy(key, 0, mainKey, 0, 32);
        nonce = new byte[12];
        polyKey = new byte[32];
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

        // add 0-7 bytes to data size (including padding length byte) to align to 8 bytes
        var paddingSize = (size | 7) - size;
        // With 4-byte padding blocks this can give 4 to 11 bytes of padding.
        if (paddingSize < 4)
        {
            paddingSize += 8;
        }

        // The sequence number is used as the nonce, so it must advance before any encryption.
        IncrementSequence();
        // A 64-bit big-endian nonce at offset 4; the first 4 bytes remain zero.
        ByteArrayUtilities.WriteInt64BigEndian(nonce, 4, SequenceNumber);

        // encrypt the packet length with the header key
        ByteArrayUtilities.WriteInt32BigEndian(dest, 0, size + paddingSize + 1);
        using (var headerCipher = new ChaCha20Transform(headerKey, nonce, 0))
        {
            headerCipher.TransformFinalBlock(dest, 0, 4, dest, 0);
        }

        // fill padding
        dest[4] = (byte)paddingSize;
        ByteUtils.FillRandom(dest, size + 5, paddingSize);
        size += paddingSize + 1;

        // encrypt the packet with the main key
        using (var packetCipher = new ChaCha20Transform(mainKey, nonce, 1))
        {
            // Block counter 1 is used, because counter 0 is kept for the Poly1305 key.
            packetCipher.TransformFinalBlock(dest, 4, size, dest, 4);
        }

        // derive Poly1305 key using the main key
        Array.Clear(polyKey, 0, polyKey.Length);

        // Encrypting 32 zero bytes with counter 0 gives the one-time Poly1305 key.
        using (var keyCipher = new ChaCha20Transform(mainKey, nonce, 0))
        {
            keyCipher.TransformFinalBlock(polyKey, 0, 32, polyKey, 0);
        }

        byte[] tag;
        using (var poly = new Poly1305Algorithm(polyKey))
        {
            // The tag covers the encrypted length and the encrypted packet.
            poly.HashCore2(dest, 0, size + 4);
            tag = poly.HashFinal2();
        }

        tag.CopyTo(dest, size + 4);

        // 4 bytes of length, the packet, and a 16-byte tag.
        return size + 4 + 16;
    }

    #endregion
}
