/*
 * Computes a bit-reflected 32-bit CRC as a HashAlgorithm, using a 256-entry table built once from
 * 3988292384. The state starts at all ones. Bytes come in directly, from arrays or from streams
 * read in 1024-byte chunks. HashValue and HashFinal expose the complemented state, HashFinal as
 * four big-endian bytes. Initialize and Reset return the state to all ones.
 */
using System;
using System.IO;
using System.Security.Cryptography;

sealed class Crc32Hash : HashAlgorithm, IHashAlgorithm, IDisposable
{
    private const uint Polynomial = 3988292384u;
    private uint crc;
    private static readonly uint[] table;

    public Crc32Hash()
    {
        this.Initialize();
    }

    static Crc32Hash()
    {
        // Entry i is i put through eight right shifts, xoring the polynomial whenever a 1 bit
        // drops off the low end.
        Crc32Hash.table = new uint[256];
        for (int index1 = 0; index1 < 256; ++index1)
        {
            uint num = (uint)index1;
            for (int index2 = 0; index2 < 8; ++index2)
            {
                uint num1 = num & 1u;
                num >>= 1;
                if (num1 != 0U)
                    num ^= Polynomial;
            }
            Crc32Hash.table[index1] = num;
        }
    }

    public long HashValue
    {
        get
        {
            // The state is stored inverted, and both accessors xor with all ones, so setting
            // HashValue resumes from a finished CRC. With no input, crc stays 0xFFFFFFFF and
            // HashValue is 0.
            return (long)(uint.MaxValue ^ this.crc);
        }
        set
        {
            this.crc = uint.MaxValue ^ (uint)value;
        }
    }

    public override int HashSize
    {
        get
        {
            return 32;
        }
    }

    public byte[] GetHashBytes()
    {
        return this.HashFinal();
    }

    public override void Initialize()
    {
        this.crc = uint.MaxValue;
    }

    public void UpdateByte(byte value)
    {
        // The low byte of the state xored with the input picks the table entry, which is xored
        // into the state shifted right by 8.
        this.crc = this.crc >> 8 ^ Crc32Hash.table[value ^ this.crc & 255u];
    }

    public void HashCore2(byte[] data, int offset, int count)
    {
        this.HashCore(data, offset, count);
    }

    public void Update(byte[] data)
    {
        this.HashCore2(data, 0, data.Length);
    }

    public void UpdateFromStream(Stream stream)
    {
        byte[] buffer = new byte[1024];
        
        while (true)
        {
            // Reads until Read returns 0, which marks the end of the stream.
            int num = stream.Read(buffer, 0, buffer.Length);
            
            if (num == 0)
                break;
            
            this.HashCore2(buffer, 0, num);
        }
    }

    public void UpdateFromStreamBounded(Stream stream, long length)
    {
        byte[] buffer = new byte[1024];
        
        // Stops after length bytes or at the end of the stream, whichever comes first. A short
        // stream simply hashes fewer bytes, without error.
        while (length > 0L)
        {
            int num;
            int count = (int)System.Math.Min(length, buffer.LongLength);
            
            if (!((num = stream.Read(buffer, 0, count)) == 0))
            {
                this.HashCore2(buffer, 0, num);
                length -= (long)num;
                continue;
            }
            
            break;
        }
    }

    public void Reset()
    {
        this.Initialize();
    }

    byte[] IHashAlgorithm.HashFinal2()
    {
        return this.HashFinal();
    }

    protected override void HashCore(byte[] data, int offset, int count)
    {
        for (int index = 0; index < count; ++index)
            this.crc = this.crc >> 8 ^ Crc32Hash.table[data[offset++] ^ this.crc & 255u];
    }

    /// <summary>
    /// Does not reset the state, so further updates continue from the same CRC.
    /// </summary>
    protected override byte[] HashFinal()
    {
        byte[] array = new byte[4];
        
        ByteArrayUtilities.WriteInt32BigEndian(array, 0, (int)this.HashValue);
        
        return array;
    }
}
