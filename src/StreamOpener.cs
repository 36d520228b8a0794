/*
 * Decrypts an AEAD record in place. The last 16 bytes are taken as the tag, and the 8 bytes after
 * the header fill the end of the nonce. The header length is rewritten to the plaintext length,
 * and the additional data is built from the sequence number plus that rewritten header. The
 * counter increments before decryption, so a failed record still uses up a number.
 */
using System;
using Rebex.Net;

internal class StreamOpener : AeadRecordTransform
{

    private readonly IDecryptTransform decryptor;
    private long sequenceNumber;

    public StreamOpener(IDecryptTransform decryptor, byte[] salt) : base(salt)
    {
        this.decryptor = decryptor;
    }

    public override int ProcessRecord(byte[] buffer, int length)
    {
        decryptor.SetTag(buffer, length - 16, 16);
        Array.Copy(buffer, 5, iv, 4, 8);
        // 24 is the 8 nonce bytes plus the 16-byte tag: a record of length 129 becomes 105, and
        // the header then says 100.
        length -= 24;
        buffer[3] = (byte)((length - 5) >> 8);
        buffer[4] = (byte)((length - 5) & 255);
        Array.Copy(buffer, 0, additionalData, 8, 5);
        ByteArrayUtilities.WriteInt64BigEndian(additionalData, 0, sequenceNumber);
        sequenceNumber++;
        ((ICryptoTransformEx)decryptor).SetNonce(iv);
        ((ICryptoTransformEx)decryptor).SetAssociatedData(additionalData);
        try
        {
            // Ciphertext starts after the 8 nonce bytes, at 13, and plaintext is written back at
            // 5, right after the header.
            int written = ((ICryptoTransformEx)decryptor).TransformFinalBlock(buffer, 13, length - 5, buffer, 5);
            return written + 5;
        }
        catch (Exception ex)
        {
            throw new TlsException(AlertCode.DecryptionFailed, ex);
        }
    }

    public override void Release()
    {
        ((IDisposable)decryptor).Dispose();
    }
}
