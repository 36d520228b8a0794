/*
 * Frames an outgoing message in place. It reserves a 5-byte header, has the message write its
 * payload, adds padding and patches in the length and padding size. Once a cipher is set, it
 * computes the MAC over the sequence number and plaintext, encrypts in place and appends the MAC.
 * It returns the framed size and advances the sequence number.
 */
using System;
using System.Security.Cryptography;

internal class PacketEncryptor : PacketCipherBase
{
    public PacketEncryptor()
    {
    }

    public PacketEncryptor(PacketEncryptor contextPrototype, HashComputer2 hmac, ICryptoTransform cipher) : base(contextPrototype, hmac, cipher)
    {
    }

    public int EncryptPacket(IHandler message, BinaryBuffer packet, IKeyAgreement encryptor)
    {
        int startIndex = packet.Position2;
        packet.WriteInt32BigEndian(0);
        packet.WriteByte(0);
        // When the third argument is present, its Compress call writes the message and any failure
        // becomes a ProtocolException. Otherwise the message's Handle writes it directly.
        if (encryptor != null)
        {
            try
            {
                encryptor.Compress(message, packet);
            }
            catch (Exception exception)
            {
                throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(119843), exception);
            }
        }
        else
        {
            message.Handle(packet);
        }
        int packetLength = packet.Position2 - startIndex;
        if (packetLength >= 35000)
        {
            throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(120062));
        }
        // Rounds up to the next cipher block and adds a whole block if fewer than 4 padding bytes
        // would remain. With a 16-byte block, 21 bytes get 11, 30 bytes get 2+16=18, and 32 bytes
        // get 16.
        int paddingLength = (this.cipherBlockSize * (((packetLength + this.cipherBlockSize) - 1) / this.cipherBlockSize)) - packetLength;
        if (paddingLength < 4)
        {
            paddingLength += this.cipherBlockSize;
        }
        if (base.transform != null)
        {
            // Padding is sliced from a pool of random bytes, which is refilled with 256 input
            // blocks' worth when the next slice would run past its end.
            if ((this.pendingLength + paddingLength) > this.key.Length)
            {
                this.key = FeatureFlags2.GetRandomBytes(this.inputBlockSize * 0x100);
                this.pendingLength = 0;
            }
            packet.WriteBytes(this.key, this.pendingLength, paddingLength);
            this.pendingLength += paddingLength;
        }
        else
        {
            packet.WriteZeros(paddingLength);
        }
        packetLength += paddingLength;
        byte[] buffer = packet.GetBuffer();
        int length = packetLength - 4;
        // Only the low two length bytes are patched, and the leading zeros from the reserved
        // header stay. This works because the size before padding is below 35000.
        buffer[startIndex + 2] = (byte) (length >> 8);
        buffer[startIndex + 3] = (byte) (length & 0xff);
        buffer[startIndex + 4] = (byte) paddingLength;
        if (base.transform != null)
        {
            this.hash.Reset();
            this.hash.HashCore2(this.SequenceBuffer, 0, 4);
            this.hash.HashCore2(buffer, startIndex, packetLength);
            base.transform.TransformBlock(buffer, startIndex, packetLength, buffer, startIndex);
            packet.WriteBytes(this.hash.HashFinal2());
            packetLength += this.hashLength;
        }
        this.IncrementSequence();
        return packetLength;
    }
}
