/*
 * Decrypts and authenticates a received MAC-then-encrypt record in place. Everything after the
 * 5-byte header is decrypted first. For block ciphers the padding is then removed, and when the
 * protocol value is at least 770 the leading block is dropped as well. Finally the header length
 * is set to the plaintext length, and the MAC from the base class is recomputed and compared. The
 * sequence number advances only after a record passes.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

internal class OpeningCipher : SequencedRecordTransform
{

    private ICryptoTransform transform;
    private int macSize;
    private bool isBlockCipher;
    private int blockSize;

    public OpeningCipher(IHashAlgorithm mac, ICryptoTransform transform, bool isBlockCipher, TlsProtocol protocol) : base(mac, protocol)
    {
        this.transform = transform;
        macSize = mac.HashSize / 8;
        blockSize = this.transform.InputBlockSize;
        this.isBlockCipher = isBlockCipher;
    }

    public override ICryptoTransform CryptoTransform
    {
        get
        {
            return transform;
        }
    }

    public override int ProcessRecord(byte[] buffer, int length)
    {
        try
        {
            transform.TransformBlock(buffer, 5, length - 5, buffer, 5);
        }
        catch (Exception ex)
        {
            throw new TlsException(AlertCode.DecryptionFailed, ex);
        }

        // dataLength counts the header plus the plaintext. For example, length 53 with a 20-byte
        // MAC gives 33; a padding byte of 7 then removes 8 more, leaving 25.
        int dataLength = length - macSize;
        bool failed = false;
        if (isBlockCipher)
        {
            byte padding = buffer[length - 1];
            dataLength -= padding + 1;
            if (dataLength < 5)
            {
                throw new TlsException(AlertCode.BadRecordMac);
            }

            // A bad padding byte only sets the flag, so it is reported with the same BadRecordMac
            // alert as a wrong MAC.
            if ((int)Protocol >= 769)
            {
                for (int index = dataLength + macSize; index < length; index++)
                {
                    if (buffer[index] != padding)
                    {
                        failed = true;
                    }
                }
            }

            if ((int)Protocol >= 770)
            {
                dataLength -= blockSize;
                if (dataLength < 5)
                {
                    throw new TlsException(AlertCode.BadRecordMac);
                }

                // Moves the plaintext and MAC down over the leading block, so that they start
                // right after the header.
                Array.Copy(buffer, 5 + blockSize, buffer, 5, dataLength - 5 + macSize);
            }
        }

        // The header must hold the plaintext length before the MAC is computed, because the MAC
        // covers the header: dataLength 25 writes 0 and 20.
        buffer[3] = (byte)((dataLength - 5) >> 8);
        buffer[4] = (byte)((dataLength - 5) & 255);
        byte[] expected = ComputeMac(buffer, 0, dataLength);
        for (var index = 0; index < macSize; index++)
        {
            if (buffer[dataLength + index] != expected[index])
            {
                failed = true;
            }
        }

        if (failed)
        {
            throw new TlsException(AlertCode.BadRecordMac);
        }

        IncrementSequenceNumber();
        return dataLength;
    }

    /// <summary>
    /// Disposes the cipher transform, then lets the base class dispose the MAC.
    /// </summary>
    public override void Release()
    {
        ((IDisposable)transform).Dispose();
        base.Release();
    }
}
