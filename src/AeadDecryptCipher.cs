using System;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Decodes SSH2 packets using ChaCha20-Poly1305 cipher.
/// </summary>
internal class AeadDecryptCipher : DecompressingCipherBase
{
    #region Fields – read-only

    private readonly byte[] headerKey;

    private readonly byte[] mainKey;

    private readonly byte[] nonce;

    private readonly byte[] polyKey;

    /// <summary>
    /// The decrypted length is kept apart from the buffer, which must keep the encrypted length for
    /// the tag check.
    /// </summary>
    private readonly byte[] lengthBuffer;
    #endregion


    #region Fields

    /// <summary>
    /// A value of -1 means no packet is in progress.
    /// </summary>
    private int packetLength = -1;

    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes new instance.
    /// </summary>
    public AeadDecryptCipher(PacketCipher baseStream, byte[] key, bool useCompression) : base(baseStream, null, useCompression)
    {
        headerKey = new byte[32];
        mainKey = new byte[32];
        Array.Copy(key, 32, headerKey, 0, 32);
        Array.Copy(key, 0, mainKey, 0, 32);
        nonce = new byte[12];
        polyKey = new byte[32];
        lengthBuffer = new byte[4];
    }

    #endregion


    #region Methods – overridden

    /// <exclude/>
    /// <summary>
    /// Gets the required block size.
    /// </summary>
    public override int BlockSize => 4;

    /// <exclude/>
    /// <summary>
    /// Decodes the first block of the received SSH2 packet.
    /// </summary>
    public override int BeginPacket(byte[] buffer)
    {
        if (packetLength >= 0)
        {
            throw new InvalidOperationException(StringLookup.GetString(21904));
        }

        // decrypt 4-byte packet length field
        IncrementSequence();
        ByteArrayUtilities.WriteInt64BigEndian(nonce, 4, SequenceNumber);

        try
        {
            using (var headerCipher = new ChaCha20Transform(headerKey, nonce, 0))
            {
                headerCipher.TransformFinalBlock(buffer, 0, 4, lengthBuffer, 0);
            }
        }
        catch (Exception e)
        {
            throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22219), e);
        }

        return 4;
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the packet header.
    /// </summary>
    public override int ReadPacketLength(byte[] buffer)
    {
        // A nonzero top byte would mean a length above 16777215.
        if (lengthBuffer[0] == 0)
        {
            // valid packet length
            var length = ByteArrayUtilities.ReadInt32BigEndian(lengthBuffer, 0);

            packetLength = length;

            // The caller must then supply the length, the packet and the 16-byte tag.
            return length + 4 + 16;
        }

        throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the SSH2 packet data.
    /// </summary>
    public override int DecryptPacket(byte[] buffer, out byte[] dest)
    {
        if (packetLength >= 0)
        {
            // compute authentication key from shared key and packet number
            bool valid;
            try
            {
                Array.Clear(polyKey, 0, polyKey.Length);

                // derive Poly1305 key using the main key
                using (var keyCipher = new ChaCha20Transform(mainKey, nonce, 0))
                {
                    keyCipher.TransformFinalBlock(polyKey, 0, 32, polyKey, 0);
                }

                // A buffer too short for the tag counts as a failed check.
                if (buffer.Length < packetLength + 4 + 16)
                {
                    valid = false;
                }
                else
                {
                    // compute hash of the packet
                    byte[] tag;
                    using (var poly = new Poly1305Algorithm(polyKey))
                    {
                        // length field and encrypted packet
                        poly.HashCore2(buffer, 0, packetLength + 4);

                        // finish hash computation
                        tag = poly.HashFinal2();
                    }

                    // A constant-time compare keeps the timing from depending on where the tag
                    // differs.
                    valid = ByteArrayUtilities.RangeEqualsConstantTime(tag, 0, buffer, packetLength + 4, 16);
                }

                // Decryption happens only after the tag is verified.
                if (valid)
                {
                    // decrypt the packet with the main key (starting with 5th byte)
                    using (var packetCipher = new ChaCha20Transform(mainKey, nonce, 1))
                    {
                        packetCipher.TransformFinalBlock(buffer, 4, packetLength, buffer, 4);
                    }

                    // Puts the plain length back so the buffer holds a normal decrypted packet.
                    lengthBuffer.CopyTo(buffer, 0);
                }
            }
            catch (Exception e)
            {
                throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22219), e);
            }

            if (!valid)
            {
                throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22254));
            }

            var paddingSize = buffer[4];
            // Padding is checked only after decryption, since it is encrypted too.
            if (paddingSize < 4)
            {
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
            }

            var payloadLength = packetLength - paddingSize - 1;
            if (payloadLength < 1)
            {
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
            }

            var result = DecompressPayload(buffer, out dest, payloadLength);

            // Marks the packet done so the next BeginPacket is allowed.
            packetLength = -1;

            return result;
        }

        throw new InvalidOperationException(StringLookup.GetString(21904));
    }
    #endregion
}
