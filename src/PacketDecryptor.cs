/*
 * Decrypts and checks incoming packets in two calls that must run in order on the same buffer.
 * DecryptPacket decrypts the first cipher block in place, feeds the sequence number and that block
 * to the MAC, validates the header and returns the packet's total size. VerifyMac then decrypts
 * the rest, finishes the same MAC, compares it with the trailing bytes and returns the payload
 * length.
 */
using System.Security.Cryptography;

internal class PacketDecryptor : PacketCipherBase
{
    public PacketDecryptor()
    {
    }

    public PacketDecryptor(PacketDecryptor contextPrototype, HashComputer2 hmac, ICryptoTransform cipher) : base(contextPrototype, hmac, cipher)
    {
    }

    public int DecryptPacket(BinaryBuffer packet)
    {
        if (base.transform != null)
        {
            base.hash.Reset();
            base.hash.HashCore2(base.SequenceBuffer, 0, 4);
            byte[] headerBuffer = packet.GetBuffer();
            int headerOffset = packet.Position2;
            base.transform.TransformBlock(headerBuffer, headerOffset, this.cipherBlockSize, headerBuffer, headerOffset);
            base.hash.HashCore2(headerBuffer, headerOffset, this.cipherBlockSize);
        }
        // The top byte of the 32-bit length must be zero, so the length is taken from the lower
        // three bytes.
        if (packet[0] != 0)
        {
            throw new ProtocolException(false, true, SshDisconnectReason.ProtocolError, StringLookup.GetString(117549));
        }
        int packetLength = ((packet[1] * 0x10000) + (packet[2] * 0x100)) + packet[3];
        if (packetLength == 0)
        {
            throw new ProtocolException(false, true, SshDisconnectReason.ProtocolError, StringLookup.GetString(117704));
        }
        // Adds the 4-byte length field itself; for example, a length of 28 becomes 32, which
        // passes with a 16-byte input block.
        packetLength += 4;
        if ((packetLength % this.inputBlockSize) != 0)
        {
            throw new ProtocolException(false, true, SshDisconnectReason.ProtocolError, StringLookup.GetString(117730));
        }
        int paddingLength = packet[4];
        if (paddingLength < 4)
        {
            throw new ProtocolException(false, true, SshDisconnectReason.ProtocolError, StringLookup.GetString(117673));
        }
        if ((packetLength - 5) < paddingLength)
        {
            throw new ProtocolException(false, true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119930));
        }
        // The sequence number advances here, after it has already been fed to the MAC, so
        // VerifyMac must follow for the same packet.
        this.IncrementSequence();
        return (packetLength + this.hashLength);
    }

    public int VerifyMac(BinaryBuffer packet, int packetLength)
    {
        if (base.transform != null)
        {
            byte[] packetBuffer = packet.GetBuffer();
            int remainingOffset = packet.Position2 + this.cipherBlockSize;
            int remainingLength = (packetLength - this.cipherBlockSize) - this.hashLength;
            if (remainingLength > 0)
            {
                base.transform.TransformBlock(packetBuffer, remainingOffset, remainingLength, packetBuffer, remainingOffset);
            }
            base.hash.HashCore2(packetBuffer, remainingOffset, remainingLength);
            byte[] hmacValue = base.hash.HashFinal2();
            for (int i = 0; i < this.hashLength; i++)
            {
                if (hmacValue[i] != packet[(packetLength - this.hashLength) + i])
                {
                    throw new ProtocolException(false, true, SshDisconnectReason.MacError, StringLookup.GetString(119823));
                }
            }
        }
        // Strips the 5-byte header, the padding and the MAC. A 32-byte packet with a 20-byte MAC
        // gives 52 from DecryptPacket, and with padding of 6 this leaves 21.
        return (((packetLength - 5) - packet[4]) - this.hashLength);
    }
}
