/*
 * Converts RSA public keys between PublicKeyInfo and a native blob layout. The layout is a fixed
 * header, then a 4-byte exponent, then the modulus, with both numbers in little-endian order.
 * WriteBlob builds the blob, and DecodePublicKey checks the header fields, reads the numbers and
 * reverses them back to big-endian.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Writes RSA public keys as native key blobs
/// </summary>
    partial class RsaPublicBlobCodec : IPublicKeyCodec
    {
        public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
        {
            if (publicKeyInfo == null) throw new ArgumentNullException(StringLookup.GetString(8573));

            RSAParameters rsaParameters = publicKeyInfo.GetRsaParameters();
            return this.WriteBlob(ref rsaParameters);
        }
        /// <summary>
        /// Reads a blob written by EncodePublicKey: the header, then the exponent and the
        /// modulus, both little endian.
        /// </summary>
        public PublicKeyInfo DecodePublicKey(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(StringLookup.GetString(8573));

            BinaryBuffer reader = new BinaryBuffer(data);
            // The first two bytes must equal the two values WriteBlob writes first; any other
            // value throws.
            if (reader.ReadByte() != 6 || reader.ReadByte() != 2)
                throw new CryptographicException();
            // These six bytes are skipped without checking: the two zero bytes and the Int32 that
            // WriteBlob writes.
            reader.ReadBytes(2);
            reader.ReadInt32();
            if (reader.ReadInt32() != 826364754)
                throw new CryptographicException();
            int bitLength = reader.ReadInt32();

            byte[] exponent = reader.ReadBytes(4);
            Array.Reverse(exponent, 0, exponent.Length);
            // The modulus length comes from the stored bit count: 2048 bits reads 256 bytes.
            byte[] modulus = reader.ReadBytes(bitLength / 8);
            Array.Reverse(modulus, 0, modulus.Length);

            RSAParameters rsaParameters = new RSAParameters();
            // An exponent of 65537 stored in 4 bytes becomes 00 01 00 01 after reversal and trims
            // to 01 00 01.
            rsaParameters.Exponent = ByteArrayUtilities.TrimLeadingZeros(exponent);
            rsaParameters.Modulus = modulus;
            return new PublicKeyInfo(rsaParameters);
        }

        byte[] WriteBlob(ref RSAParameters rsaParameters)
        {
            RsaHelpers.PrepareParameters(ref rsaParameters);
            // The buffer is sized from the header structure plus the modulus length.
            int num = Marshal.SizeOf(typeof(FeatureFlags.RsaBlobHeader)) + rsaParameters.Modulus.Length;
            byte[] buffer = new byte[num];

            BinaryBuffer blobBuffer = new BinaryBuffer(buffer);
            blobBuffer.WriteByte(6);
            blobBuffer.WriteByte(2);
            blobBuffer.WriteInt16BigEndian(0);

            blobBuffer.WriteInt32(41984);
            blobBuffer.WriteInt32(826364754);
            // The header stores the modulus size in bits: a 256-byte modulus is written as 2048.
            int i = rsaParameters.Modulus.Length * 8;
            blobBuffer.WriteInt32(i);

            byte[] array = new byte[4];
            // The exponent is right-aligned in 4 bytes and then reversed to little-endian. An
            // exponent longer than 4 bytes gives a negative destination index, and Array.Copy
            // throws.
            Array.Copy(rsaParameters.Exponent, 0, array, array.Length - rsaParameters.Exponent.Length, rsaParameters.Exponent.Length);
            Array.Reverse(array, 0, array.Length);
            blobBuffer.WriteBytes(array);

            byte[] array2 = ByteArrayUtilities.Slice(rsaParameters.Modulus, 0, rsaParameters.Modulus.Length);
            Array.Reverse(array2, 0, array2.Length);
            blobBuffer.WriteBytes(array2);

            return blobBuffer.ToArray();
        }

    }
