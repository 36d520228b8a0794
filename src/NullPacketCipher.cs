using System;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Encodes and decodes UNENCRYPTED SSH2 packets.
/// </summary>
internal class NullPacketCipher : PacketCipher
{
    /// <summary>
    /// Padding length of the packet being read, kept between ReadPacketLength and DecryptPacket.
    /// </summary>
    private int paddingLength;

    #region Fields – read-only

    /// <summary>
    /// Starts at -1 so the first packet read or written in either direction makes it 0, matching
    /// the SSH rule that the first packet has sequence number 0.
    /// </summary>
    private int sequenceNumber = -1;
    /// <exclude/>
    public override int SequenceNumber => sequenceNumber;

    #endregion


    #region Fields

    /// <summary>
    /// A value of -1 means no packet is in progress; ReadPacketLength sets it and DecryptPacket
    /// resets it, so the three read calls must come in order.
    /// </summary>
    private int payloadLength = -1;

    private byte[] payloadBuffer = new byte[0];

    #endregion


    #region Methods

    /// <exclude/>
    /// <summary>
    /// Decodes the first block of the received SSH2 packet.
    /// </summary>
    public override int BeginPacket(byte[] buffer)
    {
        // A header was already read and its packet was not yet decrypted, so a new packet cannot
        // start.
        if (payloadLength >= 0)
        {
            throw new InvalidOperationException(StringLookup.GetString(21904));
        }

        // The 4-byte length plus the padding-length byte are all that is needed to read the
        // header.
        return 5;
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the packet header.
    /// </summary>
    public override int ReadPacketLength(byte[] buffer)
    {
        if (payloadLength < 0)
        {
            // A nonzero top byte would mean a length above 16777215, which is rejected.
            if (buffer[0] == 0)
            {
                // valid packet length, check padding
                var packetLength = (buffer[1] * 65536) + (buffer[2] * 256) + buffer[3];

                paddingLength = buffer[4];
                // The SSH protocol requires at least 4 bytes of random padding.
                if (paddingLength < 4)
                {
                    throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
                }

                payloadLength = packetLength - paddingLength - 1;
                // A packet must carry at least one payload byte (the message type).
                if (payloadLength < 1)
                {
                    throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
                }

                if (payloadBuffer.Length < payloadLength)
                {
                    // Grows the buffer with slack and rounds it down to 4 KB steps; for example
                    // 5000 gives (13191 & ~4095) = 12288.
                    payloadBuffer = new byte[(payloadLength + 8191) & ~4095];
                }

                // Adds back the 4 length bytes that packet_length does not count.
                return packetLength + 4;
            }
            else
            {
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));
            }
        }

        throw new InvalidOperationException(StringLookup.GetString(21904));
    }

    /// <exclude/>
    /// <summary>
    /// Decodes the SSH2 packet data.
    /// </summary>
    public override int DecryptPacket(byte[] buffer, out byte[] dest)
    {
        if (payloadLength >= 0)
        {
            dest = payloadBuffer;
            // Payload starts after the 4-byte length and the padding-length byte.
            Array.Copy(buffer, 5, dest, 0, payloadLength);
            var length = payloadLength;
            payloadLength = -1;
            sequenceNumber++;

            return length;
        }

        throw new InvalidOperationException(StringLookup.GetString(21904));
    }

    /// <exclude/>
    /// <summary>
    /// Encodes the specified SSH2 packet.
    /// </summary>
    public override int EncryptPacket(byte[] data, int dataSize, byte[] dest)
    {
        // compute correct aligned packet length
        var packetLength = ((dataSize + 5 - 1) / 8 + 1) * 8;

        // compute padding
        var paddingSize = packetLength - dataSize - 5;
        // The smallest padding the protocol allows is 4, so one more 8-byte block is added; for
        // example 5 data bytes give 16 - 10 = 6 bytes of padding, while 7 data bytes would give 16
        // - 12 = 4.
        if (paddingSize < 4)
        {
            packetLength += 8;
            paddingSize += 8;
        }

        // fill packet header
        var length = dataSize + paddingSize + 1;
        // The receive side only accepts lengths whose top byte is zero.
        if (length > 16777215)
        {
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(21920), new object[] { length }));
        }

        ByteArrayUtilities.WriteInt32BigEndian(dest, 0, length); // 5 bytes header + data + padding
        dest[4] = (byte)paddingSize;
        Array.Copy(data, 0, dest, 5, dataSize);
        ByteUtils.FillRandom(dest, dataSize + 5, paddingSize);

        // Sequence numbers count packets per direction and are carried over into the cipher that
        // replaces this one.
        sequenceNumber++;
        return packetLength;
    }

    /// <exclude/>
    /// <summary>
    /// Gets the required block size.
    /// </summary>
    public override int BlockSize => 8; // minimum alligned block size


    #endregion
}
