/*
 * Builds an outgoing MAC-then-encrypt record in place. The MAC is computed over the header and
 * plaintext and appended. For block ciphers, padding is then added; for TLS 1.1 and 1.2 a random
 * block is also inserted in front of the plaintext. Everything after the header is encrypted, the
 * header length is set to the encrypted size, and the sequence number advances. The caller's
 * buffer must have room beyond length for the MAC, the padding and the extra block, because
 * everything is written into that same array.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

internal class SealingCipher : SequencedRecordTransform
{

    private ICryptoTransform transform;
    private bool isBlockCipher;
    private int blockSize;

    public SealingCipher(IHashAlgorithm mac, ICryptoTransform transform, bool isBlockCipher, TlsProtocol protocol) : base(mac, protocol)
    {
        this.transform = transform;
        this.isBlockCipher = isBlockCipher;
        blockSize = this.transform.InputBlockSize;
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
        byte[] macValue = ComputeMac(buffer, 0, length);
        int total;
        if (isBlockCipher)
        {
            // Pads the body plus MAC plus length byte up to a whole block. For example, with
            // 16-byte blocks, 30 plaintext bytes and a 20-byte MAC, the sum is 51; 51 % 16 = 3, so
            // padding is 13 and total is 69, which leaves a 64-byte body.
            int padding = (blockSize - (length - TlsConstants.RecordHeaderLength + macValue.Length + 1) % blockSize) % blockSize;
            total = length + macValue.Length + 1 + padding;
            Array.Copy(macValue, 0, buffer, length, macValue.Length);
            switch (Protocol)
            {
                case TlsProtocol.SSL30:
                    {
                        // Under SSL30 the padding bytes are random and only the final byte gives
                        // their count.
                        ByteUtils.FillRandom(buffer, length + macValue.Length, padding);
                        buffer[length + macValue.Length + padding] = (byte)padding;
                        break;
                    }

                case TlsProtocol.TLS10:
                case TlsProtocol.TLS11:
                case TlsProtocol.TLS12:
                    {
                        if (Protocol != TlsProtocol.TLS10)
                        {
                            // Shifts the plaintext and MAC up by one block to make room for a
                            // random leading block, so both length and total grow by blockSize.
                            Array.Copy(buffer, TlsConstants.RecordHeaderLength, buffer, TlsConstants.RecordHeaderLength + blockSize, length - TlsConstants.RecordHeaderLength + macValue.Length);
                            length += blockSize;
                            total += blockSize;
                            ByteUtils.FillRandom(buffer, TlsConstants.RecordHeaderLength, blockSize);
                        }

                        // Writes padding + 1 bytes, each equal to padding; the last of them is the
                        // length byte.
                        for (int index = 0; index <= padding; index += 1)
                        {
                            buffer[length + macValue.Length + index] = (byte)padding;
                        }

                        break;
                    }
            }

            transform.TransformBlock(buffer, TlsConstants.RecordHeaderLength, total - TlsConstants.RecordHeaderLength, buffer, TlsConstants.RecordHeaderLength);
        }
        else
        {
            // A stream cipher needs no padding: the plaintext is encrypted in place, then the MAC
            // is encrypted straight into the slot after it.
            total = length + macValue.Length;
            transform.TransformBlock(buffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength, buffer, TlsConstants.RecordHeaderLength);
            transform.TransformBlock(macValue, 0, macValue.Length, buffer, length);
        }

        // The length is written after encryption, so the header stays plaintext and shows the
        // encrypted size.
        buffer[3] = (byte)((total - TlsConstants.RecordHeaderLength) >> 8);
        buffer[4] = (byte)((total - TlsConstants.RecordHeaderLength) & 255);
        IncrementSequenceNumber();
        return total;
    }

    public override void Release()
    {
        ((IDisposable)transform).Dispose();
        base.Release();
    }
}
