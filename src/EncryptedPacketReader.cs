/*
 * Reads packets protected by an authenticated cipher whose 4-byte length field stays in clear and
 * is bound in as associated data. Callers call BeginPacket to learn how many length bytes to read
 * first, ReadPacketLength to get the total to read, then DecryptPacket on the whole buffer.
 * packetLength links these calls and is -1 between packets.
 */
using System;
using Rebex.Net;

internal class EncryptedPacketReader : DecompressingCipherBase
{
    private const int LengthFieldSize = 4;
    private const int TagSize = 16;

    private readonly IDecryptTransform decryptor;
    private readonly byte[] nonce;
    private readonly byte[] associatedData;
    private int packetLength;
    private long invocationCounter;

    public EncryptedPacketReader(PacketCipher cipher, IDecryptTransform decryptor, byte[] nonce, bool compressed)
        : base(cipher, null, compressed)
    {
        this.decryptor = decryptor;
        this.nonce = nonce;
        // The 8 bytes at offset 4 of the nonce hold a big-endian counter. Each packet writes the
        // current value back before use and then adds one, so the first packet uses the nonce as
        // given.
        invocationCounter = ByteArrayUtilities.ReadInt64BigEndian(nonce, 4);
        associatedData = new byte[LengthFieldSize];
        packetLength = -1;
    }

    public override int BlockSize
    {
        get
        {
            return LengthFieldSize;
        }
    }

    public override int BeginPacket(byte[] buffer)
    {
        // Starting a new packet before the previous one has been decrypted is refused.
        if (packetLength >= 0)
            throw new InvalidOperationException(StringLookup.GetString(21904));

        return LengthFieldSize;
    }

    public override int ReadPacketLength(byte[] buffer)
    {
        // A nonzero top byte is refused, which caps the length at 16777215. For example, 00 00 01
        // 00 gives 256 and a total of 256 + 4 + 16 = 276 bytes to read.
        if (buffer[0] != 0)
            throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));

        int length = buffer[1] * 65536 + buffer[2] * 256 + buffer[3];
        packetLength = length;
        return length + LengthFieldSize + TagSize;
    }

    public override int DecryptPacket(byte[] buffer, out byte[] payload)
    {
        if (packetLength < 0)
            throw new InvalidOperationException(StringLookup.GetString(21904));

        int payloadLength;
        try
        {
            // The tag sits right after the encrypted body, at offset 4 + packetLength.
            decryptor.SetTag(buffer, LengthFieldSize + packetLength, TagSize);

            ByteArrayUtilities.WriteInt64BigEndian(nonce, 4, invocationCounter);
            invocationCounter++;
            ((ICryptoTransformEx)decryptor).SetNonce(nonce);

            // The clear length bytes are authenticated as associated data, and the body is then
            // decrypted in place from offset 4.
            Array.Copy(buffer, 0, associatedData, 0, LengthFieldSize);
            ((ICryptoTransformEx)decryptor).SetAssociatedData(associatedData);
            ((ICryptoTransformEx)decryptor).TransformFinalBlock(buffer, LengthFieldSize, packetLength, buffer, LengthFieldSize);

            // The first decrypted byte is the padding length. With packetLength 32 and padding 10,
            // the payload is 32 - 10 - 1 = 21 bytes.
            int paddingLength = buffer[4];
            if (paddingLength < 4)
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));

            payloadLength = packetLength - paddingLength - 1;
            if (payloadLength < 1)
                throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(21945));

            // Resetting to -1 marks the packet finished, so BeginPacket accepts the next one.
            packetLength = -1;
        }
        catch (Exception ex)
        {
            // Every failure in this block, including the padding checks above, surfaces as a MAC
            // error.
            throw new SshException(SshDisconnectReason.MacError, StringLookup.GetString(22219), ex);
        }

        IncrementSequence();
        return DecompressPayload(buffer, out payload, payloadLength);
    }

    public override void ReleaseResources()
    {
        ((IDisposable)decryptor).Dispose();
        base.ReleaseResources();
    }
}
