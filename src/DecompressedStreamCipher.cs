/*
 * Receives encrypt-then-MAC SSH packets, whose 4-byte length is sent unencrypted and whose MAC
 * covers the length and the ciphertext. BeginPacket only checks that no packet is pending and asks
 * for 4 bytes, and ReadPacketLength reads the length. DecryptPacket verifies the MAC, then
 * decrypts the body in place and passes the payload to DecompressPayload.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Decodes SSH2 packets using Encrypt-then-MAC method.
/// </summary>
internal class DecompressedStreamCipher : DecompressingCipherBase
{
    #region Fields – read-only

    private readonly ICryptoTransform transform;

    private readonly int macSize;
    #endregion


    #region Fields

    /// <summary>
    /// This is -1 between packets; otherwise it holds the body length from the header, which
    /// excludes the length field and the MAC.
    /// </summary>
    private int packetLength;

    #endregion


    #region Constructors / Destructor

    public DecompressedStreamCipher(PacketCipher baseStream, IHashAlgorithm hash, ICryptoTransform cryptoTransform, bool useCompression) : base(baseStream, hash, useCompression)
    {
        transform = cryptoTransform;
        macSize = hash.HashSize / 8;

        packetLength = -1;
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

        return 4;
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the packet header.
    /// </summary>
    public override int ReadPacketLength(byte[] buffer)
    {
        // A zero top byte limits the length to 24 bits, read big-endian from the next three bytes.
        if (buffer[0] == 0)
        {
            // valid packet length

            var length = (buffer[1] * 65536) + (buffer[2] * 256) + buffer[3];

            packetLength = length;

            return length + 4 + macSize; // packet length + size of MAC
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
            // The MAC is checked on the still-encrypted bytes, so nothing is decrypted for a
            // packet that fails it. ComputeMac also advances the sequence number.
            var mac = ComputeMac(buffer, 0, packetLength + 4);

            var mismatch = false;
            for (var j = 0; j < macSize; j++)
            {
                mismatch |= mac[j] != buffer[packetLength + 4 + j];
            }

            if (mismatch)
            {
                throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22254));
            }

            try
            {
                transform.TransformBlock(buffer, 4, packetLength, buffer, 4);
            }
            catch (Exception e)
            {
                throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22219), e);
            }

            // The payload length is the body less the padding-length byte and the padding. For
            // example, a body of 32 with padding 11 yields 20 bytes starting at offset 5.
            var result = DecompressPayload(buffer, out dest, packetLength - buffer[4] - 1);

            packetLength = -1;

            return result;
        }

        throw new InvalidOperationException(StringLookup.GetString(21904));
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
