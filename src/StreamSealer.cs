/*
 * Encrypts an AEAD record in place. The additional data is the sequence number followed by the
 * 5-byte header, and the sequence number also becomes the 8-byte explicit part of the nonce. That
 * nonce part is written after the header, and the ciphertext and tag follow it.
 */
using System;

internal class StreamSealer : AeadRecordTransform
{

    private readonly IEncryptTransform encryptor;
    private long sequenceNumber;

    public StreamSealer(IEncryptTransform encryptor, byte[] salt) : base(salt)
    {
        this.encryptor = encryptor;
    }

    public override int ProcessRecord(byte[] buffer, int length)
    {
        ByteArrayUtilities.WriteInt64BigEndian(additionalData, 0, sequenceNumber);
        sequenceNumber++;
        Array.Copy(buffer, 0, additionalData, 8, 5);
        ((ICryptoTransformEx)encryptor).SetAssociatedData(additionalData);
        Array.Copy(additionalData, 0, iv, 4, 8);
        ((ICryptoTransformEx)encryptor).SetNonce(iv);
        // 13 leaves room for the 5-byte header and the 8 explicit nonce bytes.
        var offset = 13;
        int total = ((ICryptoTransformEx)encryptor).TransformFinalBlock(buffer, 5, length - 5, buffer, offset);
        total += encryptor.CopyTag(buffer, offset + total);
        total += offset;
        // For 100 plaintext bytes, total is 100 + 16 + 13 = 129, so the header length becomes 124.
        buffer[3] = (byte)((total - 5) >> 8);
        buffer[4] = (byte)((total - 5) & 255);
        Array.Copy(additionalData, 0, buffer, 5, 8);
        return total;
    }

    public override void Release()
    {
        ((IDisposable)encryptor).Dispose();
    }
}
