/*
 * Shared base for MAC-then-encrypt ciphers. It holds the MAC algorithm, the protocol and an 8-byte
 * big-endian sequence number. ComputeMac hashes the sequence number and then the record.
 * Subclasses call IncrementSequenceNumber once a record is done, so each record is authenticated
 * under its own number.
 */
using System;
using Rebex.Net;

internal abstract class SequencedRecordTransform : ICipher
{

    private IHashAlgorithm mac;
    private TlsProtocol protocol;
    private byte[] sequenceNumber = new byte[8];

    public SequencedRecordTransform(IHashAlgorithm mac, TlsProtocol protocol)
    {
        this.mac = mac;
        this.protocol = protocol;
    }

    public TlsProtocol Protocol
    {
        get
        {
            return protocol;
        }
    }

    public byte[] SequenceNumber
    {
        get
        {
            return sequenceNumber;
        }
    }

    /// <summary>
    /// Big-endian increment with carry: ...00 FF becomes ...01 00.
    /// </summary>
    public void IncrementSequenceNumber()
    {
        for (var index = 7; index >= 0; index -= 1)
        {
            if (sequenceNumber[index] < 255)
            {
                sequenceNumber[index] += 1;
                return;
            }

            sequenceNumber[index] = 0;
        }

        // Reached only when all eight bytes were 255; they have already wrapped to zero.
        Array.Clear(sequenceNumber, 0, 8);
    }

    public byte[] ComputeMac(byte[] buffer, int offset, int count)
    {
        mac.Reset();
        mac.HashCore2(sequenceNumber, 0, 8);
        if ((int)protocol >= 769)
        {
            mac.HashCore2(buffer, offset, count);
        }
        else
        {
            // For protocol values below 769, the MAC hashes the type byte, skips bytes 1 and 2 of
            // the header, and continues from offset 3.
            mac.HashCore2(buffer, offset, 1);
            mac.HashCore2(buffer, offset + 3, count - 3);
        }

        return mac.HashFinal2();
    }

    public override void Release()
    {
        mac.Dispose();
        base.Release();
    }
}
