/*
 * Receives SSH packets encrypted with a block transform and authenticated with a MAC computed over
 * the plaintext. Calls must come in order. BeginPacket decrypts the first block in place, and
 * ReadPacketLength checks the header and records the payload and padding sizes. DecryptPacket then
 * decrypts the rest, verifies the MAC and hands the payload to DecompressPayload. payloadLength is
 * -1 between packets and guards that order, so a call out of sequence throws
 * InvalidOperationException.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Decodes SSH2 packets using a block cipher and MAC.
/// </summary>
internal class DecompressedBlockCipher : DecompressingCipherBase
{
    #region Fields – read-only

    private readonly ICryptoTransform transform;

    private readonly int macSize, blockSize;
    #endregion


    #region Fields

    private int payloadLength;

    private int paddingLength;

    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes new instance.
    /// </summary>
    public DecompressedBlockCipher(PacketCipher baseStream, IHashAlgorithm hash, ICryptoTransform cryptoTransform, bool useCompression) : base(baseStream, hash, useCompression)
    {
        transform = cryptoTransform;
        macSize = hash.HashSize / 8;

        // input block size for aligning
        blockSize = Math.Max(transform.InputBlockSize, 8);

        payloadLength = -1;
    }

    #endregion


    #region Methods – overridden

    /// <exclude/>
    /// <summary>
    /// Gets the required block size.
    /// </summary>
    public override int BlockSize => blockSize;

    /// <exclude/>
    /// <summary>
    /// Decodes the first block of the received SSH2 packet.
    /// </summary>
    public override int BeginPacket(byte[] buffer)
    {
        if (payloadLength >= 0)
        {
            throw new InvalidOperationException(StringLookup.GetString(21904));
        }

        try
        {
            // Only the first block is decrypted here, because the length field inside it decides
            // how many more bytes must be read.
            transform.TransformBlock(buffer, 0, blockSize, buffer, 0);
        }
        catch (Exception e)
        {
            throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22219), e);
        }

        return blockSize;
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the packet header.
    /// </summary>
    public override int ReadPacketLength(byte[] buffer)
    {
        // A zero first byte keeps the length below 2^24; the other three bytes are read
        // big-endian.
        if (buffer[0] == 0)
        {
            // valid packet length, check padding
            var packetLength = (buffer[1] * 65536) + (buffer[2] * 256) + buffer[3];

            if ((paddingLength = buffer[4]) < 4)
            {
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
            }

            var length = packetLength - paddingLength - 1;
            if (length < 1)
            {
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
            }

            payloadLength = length;
            // This is the total size of the packet on the wire: the 4-byte length field, the
            // packet body and the MAC.
            return packetLength + 4 + macSize;
        }

        throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the SSH2 packet data.
    /// </summary>
    public override int DecryptPacket(byte[] buffer, out byte[] dest)
    {
        if (payloadLength >= 0)
        {
            // These are the bytes still encrypted after the first block: the body plus its 4-byte
            // length field, less the block already decrypted. With blockSize 16, payload 30 and
            // padding 13, the result is 30 + 13 + 5 - 16 = 32. Bytes 16 to 47 are decrypted, the
            // MAC covers bytes 0 to 47, and the received MAC is read from offset 48.
            var remaining = payloadLength + paddingLength + 5 - blockSize;
            if (remaining > 0)
            {
                try
                {
                    transform.TransformBlock(buffer, blockSize, remaining, buffer, blockSize);
                }
                catch (Exception e)
                {
                    throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22219), e);
                }
            }

            var mismatch = false;
            // ComputeMac also advances the sequence number that it hashes ahead of the data.
            var mac = ComputeMac(buffer, 0, remaining + blockSize);
            for (var k = 0; k < macSize; k++)
            {
                // Every MAC byte is compared; the loop does not stop at the first difference.
                mismatch |= mac[k] != buffer[remaining + blockSize + k];
            }

            if (mismatch)
            {
                throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22254));
            }

            var result = DecompressPayload(buffer, out dest, payloadLength);

            payloadLength = -1;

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
