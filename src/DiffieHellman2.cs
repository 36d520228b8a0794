using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Rebex.Security.Cryptography;

/// <summary>
/// Implements the <see cref="AsymmetricAlgorithm"/> abstract class for the Diffie-Hellman algorithm using Windows Crypto API.
/// </summary>
internal class DiffieHellman2 : DiffieHellmanBase
{
    /// <summary>
    /// Shared by every instance and created lazily on first use. It is never released in this
    /// class.
    /// </summary>
    private static IntPtr m_provider = IntPtr.Zero; //static provider
    private int m_maxKeySize; //maximum key size
    private DiffieHellmanParameters m_params; //parameters
    private bool m_keysCalculated = false; //true if public and private keys were calculated

    static void INITIALIZE_PROVIDER_IF_IS_NOT()
    {
        if (m_provider == IntPtr.Zero)
        {
            // The argument is passed straight to the platform helper; its meaning is defined
            // there.
            m_provider = Platform2.CreateAlgorithmProvider(
                true);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiffieHellman2"/> class with a size of 1024 bits.
    /// </summary>
    public DiffieHellman2()
        : this(1024)
    { }

    /// <summary>
    /// Gets the maximal DH key size.
    /// </summary>
    internal static int GetMaxKeySize()
    {
        // Compact platforms report 0, so the constructor's range check can never pass there. The
        // constructor throws earlier anyway.
        if (CoreUtilities.IsCompactPlatform)
            return 0;
        else if (Platform2.DoesSupportBigDHKeys())
            return 4096;
        else
            return 1024;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiffieHellman2"/> class with the specified size of modulus, in bits.
    /// </summary>
    /// <param name="bitLength">The size of the modulus, in bits.</param>
    /// <exception cref="T:System.Security.Cryptography.CryptographicException">
    /// The platform is not supported or the key size is not valid.
    /// </exception>
    public DiffieHellman2(int bitLength)
    {
        if (CoreUtilities.IsCompactPlatform)
            throw new CryptographicException(StringLookup.GetString(77501));

        m_maxKeySize = DiffieHellman2.GetMaxKeySize();
        this.KeySizeValue = bitLength;
        // The size must be a multiple of 64 in the range 512 to the platform maximum. For example,
        // 1024 and 2048 pass, while 1000 or 8192 fail.
        if (this.KeySizeValue % 64 != 0 || this.KeySizeValue < 512 || this.KeySizeValue > m_maxKeySize)
            throw new CryptographicException(StringLookup.GetString(77639), this.KeySizeValue.ToString());
        DiffieHellman2.INITIALIZE_PROVIDER_IF_IS_NOT();
        this.LegalKeySizesValue = new KeySizes[] { new KeySizes(512, m_maxKeySize, 64) };
    }

    [System.Security.SecuritySafeCritical]
    void GenerateKeys_IfNotGenerated()
    {
        // Keys are generated at most once per instance. ImportParameters also sets the flag, so an
        // imported key is never overwritten by a fresh one.
        if (m_keysCalculated)
            return;

        // The key size goes in the upper 16 bits of the flags and the exportable bit in the
        // lowest. For 1024 bits this gives 1024 << 16 | 1 = 0x04000001.
        int keySize = this.KeySizeValue;
        IntPtr key = IntPtr.Zero;

        //generate and export the key (CALG_DH_EPHEM, CRYPT_EXPORTABLE)
        if (FeatureFlags.GenerateKeyPair(m_provider, 0xAA02, (uint)(keySize << 16 | 1), out key) == 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77675), new object[] { Marshal.GetLastWin32Error() }));
        // The private blob supplies P, G and X. Y is read separately from the public blob of the
        // same handle.
        m_params = DirectReadDhKeyBlobPrivate(key);
        m_params.Y = DirectReadDhKeyBlobPublic(key);

        // The key handle is released once its values have been copied into m_params. Later work
        // re-imports them from those copies.
        if (FeatureFlags.DestroyKey(key) == 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77576), new object[] { Marshal.GetLastWin32Error() }));
        m_keysCalculated = true;
    }

    [System.Security.SecuritySafeCritical]
    static byte[] ConvertIntPtrToByteArray(IntPtr key, int blobType)
    {
        int byteCount = 0;

        // The first call passes a null buffer to learn the required size. The second call fills a
        // buffer of exactly that size.
        if (FeatureFlags.ExportKey(key, IntPtr.Zero, blobType, 0, IntPtr.Zero, ref byteCount) == 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77606), new object[] { Marshal.GetLastWin32Error() }));

        using (NativeBuffer mem = new NativeBuffer(byteCount))
        {
            if (FeatureFlags.ExportKey(key, IntPtr.Zero, blobType, 0, mem.GetPointer(), ref byteCount) == 0)
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77606), new object[] { Marshal.GetLastWin32Error() }));

            return mem.ToBytes();
        }
    }

    [System.Security.SecuritySafeCritical]
    static byte[] DirectReadDhKeyBlobPublic(IntPtr hKey)
    {
        byte[] blob = ConvertIntPtrToByteArray(hKey, 6);

        using (System.IO.MemoryStream ms = new MemoryStream(blob))
        {
            using (BinaryReader reader = new BinaryReader(ms, Encoding.ASCII))
            {
                if (reader.ReadByte() != 6) //PUBLICKEYBLOB
                    throw new CryptographicException(StringLookup.GetString(77763));
                if (reader.ReadByte() != 2)
                    throw new CryptographicException(StringLookup.GetString(77763));
                reader.ReadInt16();
                if (reader.ReadInt32() != 0xAA02) //CALG_DH_EPHEM
                    throw new CryptographicException(StringLookup.GetString(77763));
                if (reader.ReadInt32() != 0x31484400) //DH1
                    throw new CryptographicException(StringLookup.GetString(77763));

                // The blob stores its length in bits. For example, 1024 means 128 bytes of Y,
                // stored little endian.
                int bitLength = reader.ReadInt32();
                if (bitLength == 0)
                    throw new CryptographicException(StringLookup.GetString(77763));

                byte[] y = new byte[bitLength / 8];

                if (y.Length != reader.Read(y, 0, y.Length))
                    throw new CryptographicException(StringLookup.GetString(77763));

                //reverse from little endian
                Array.Reverse(y);
                // Y is returned trimmed of leading zeros, while P, G and X from the private blob
                // keep their full width.
                y = ByteArrayUtilities.TrimLeadingZeros(y);
                return y;
            }
        }
    }

    [System.Security.SecuritySafeCritical]
    static DiffieHellmanParameters DirectReadDhKeyBlobPrivate(IntPtr hKey)
    {
        byte[] blob = ConvertIntPtrToByteArray(hKey, 7);

        using (System.IO.MemoryStream ms = new MemoryStream(blob))
        {
            using (BinaryReader reader = new BinaryReader(ms, Encoding.ASCII))
            {
                if (reader.ReadByte() != 7) //PRIVATEKEYBLOB
                    throw new CryptographicException(StringLookup.GetString(77763));
                if (reader.ReadByte() != 2)
                    throw new CryptographicException(StringLookup.GetString(77763));
                reader.ReadInt16();
                if (reader.ReadInt32() != 0xAA02) //CALG_DH_EPHEM
                    throw new CryptographicException(StringLookup.GetString(77763));
                if (reader.ReadInt32() != 0x32484400) //DH2
                    throw new CryptographicException(StringLookup.GetString(77763));

                // P, G and X are each stored at the full key width in bytes. For example, a
                // 2048-bit key gives three 256-byte fields, in that order.
                int refKeyLength = reader.ReadInt32(); //key length in bits

                byte[] p = new byte[refKeyLength / 8];
                byte[] g = new byte[refKeyLength / 8];
                byte[] x = new byte[refKeyLength / 8];

                if (p.Length != reader.Read(p, 0, p.Length))
                    throw new CryptographicException(StringLookup.GetString(77763));
                if (g.Length != reader.Read(g, 0, g.Length))
                    throw new CryptographicException(StringLookup.GetString(77763));
                if (x.Length != reader.Read(x, 0, x.Length))
                    throw new CryptographicException(StringLookup.GetString(77763));

                //reverse from little endian
                Array.Reverse(p);
                Array.Reverse(g);
                Array.Reverse(x);

                DiffieHellmanParameters parameters = new DiffieHellmanParameters();
                parameters.P = p;
                parameters.G = g;
                parameters.X = x;
                return parameters;
            }
        }
    }

    /// <summary>
    /// Builds a private-key blob in little-endian form. G and X shorter than P are zero-filled
    /// after their reversed bytes; that fill becomes high-order zeros, which keeps every field at
    /// P's width. P, G and X must be non-null. Clones keep the caller's arrays unreversed.
    /// </summary>
    static NativeBuffer WriteDhPrivateKeyBlob(DiffieHellmanParameters parameters)
    {
        byte[] p = (byte[])parameters.P.Clone();
        byte[] g = (byte[])parameters.G.Clone();
        byte[] x = (byte[])parameters.X.Clone();

        Array.Reverse(p);
        Array.Reverse(g);
        Array.Reverse(x);

        using (System.IO.MemoryStream ms = new MemoryStream())
        {
            using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms, Encoding.ASCII))
            {
                bw.Write((byte)7); //PRIVATEKEYBLOB
                bw.Write((byte)2); //blob version
                bw.Write((short)0); //reserved
                bw.Write(0xAA02); //CALG_DH_EPHEM
                bw.Write(0x32484400); //DH2
                // The bit length is taken from P's byte count. For example, a 128-byte P gives
                // 1024.
                bw.Write((int)(p.Length * 8));
                bw.Write(p, 0, p.Length);
                bw.Write(g, 0, g.Length);
                if (g.Length < p.Length)
                {
                    int fill = p.Length - g.Length;
                    bw.Write(new byte[fill], 0, fill);
                }
                bw.Write(x, 0, x.Length);
                if (x.Length < p.Length)
                {
                    int fill = p.Length - x.Length;
                    bw.Write(new byte[fill], 0, fill);
                }
                bw.Flush();
                return NativeBuffer.FromBytes(ms.ToArray());
            }
        }
    }

    /// <summary>
    /// Gets the public-key value associated with this <see cref="DiffieHellman2"/> instance.
    /// </summary>
    /// <exception cref="T:System.Security.Cryptography.CryptographicException">
    /// Encountered unexpected Crypto API error.
    /// </exception>
    public override byte[] ExportPublicKey()
    {
        this.GenerateKeys_IfNotGenerated(); //if not generated then generate
        // Returns a clone, so callers cannot change the stored Y.
        return (byte[])m_params.Y.Clone();
    }

    [System.Security.SecuritySafeCritical]
    internal override byte[] DeriveSharedSecret(byte[] otherPublicKey, bool paddHighBit)
    {
        if (otherPublicKey == null)
            throw new ArgumentNullException(StringLookup.GetString(86876));

        this.GenerateKeys_IfNotGenerated();

        // Works on an exported copy, so replacing G below leaves m_params unchanged.
        DiffieHellmanParameters other = this.ExportParameters(true);

        //remove leading zeroes
        var peer_public = ByteArrayUtilities.TrimLeadingZeros(otherPublicKey);

        // Computes P - 1 in big endian, borrowing from the end. For example, { 0x01, 0x00 }
        // becomes { 0x00, 0xFF }.
        byte[] input_params_p = other.P;
        byte[] p_minus_one = (byte[])input_params_p.Clone();
        for (int i = p_minus_one.Length - 1; i >= 0; i--)
        {
            // The post-decrement tests the byte before lowering it: a nonzero byte ends the
            // borrow, while a zero byte wraps to 0xFF and the borrow continues.
            if (p_minus_one[i]-- != 0)
                break;
        }
        // Values 0 and 1, and an all-zero or empty array, are refused here. Values of P - 1 or
        // more are refused by the next check.
        if (IsZeroOrOne(peer_public))
            throw new CryptographicException(StringLookup.GetString(77798));//public key out of range
        if (CompareUnsigned(peer_public, p_minus_one) >= 0)
            throw new CryptographicException(StringLookup.GetString(77753));//public key must be less than p-1

        //the peer's public key is used as the base, so the resulting public value is the shared secret
        other.G = peer_public;

        IntPtr inKey = IntPtr.Zero;

        // Importing the own X with the peer value as G makes the provider's public value equal to
        // peer^X mod P.
        using (var req_blob = WriteDhPrivateKeyBlob(other))
        {
            if (FeatureFlags.ImportKeyPair(m_provider, req_blob.GetPointer(), req_blob.Size, IntPtr.Zero, 0, out inKey) == 0)
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(75852), new object[] { Marshal.GetLastWin32Error() }));
        }

        // The secret comes back trimmed of leading zeros, so its length can be shorter than P.
        byte[] k = DirectReadDhKeyBlobPublic(inKey);

        if (FeatureFlags.DestroyKey(inKey) == 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77576), new object[] { Marshal.GetLastWin32Error() }));

        // The zero prefix keeps the value non-negative when read as a signed big-endian integer.
        // For example, { 0x80, 0x01 } becomes { 0x00, 0x80, 0x01 }.
        if (paddHighBit && k[0] >= 128)
        {
            byte[] padded = new byte[k.Length + 1];
            k.CopyTo(padded, 1);
            k = padded;
        }

        return k;
    }

    private static bool IsZeroOrOne(byte[] value)
    {
        // Every byte except the last must be zero; leading zeros are allowed. For example, { 0, 0,
        // 1 } counts as one.
        for (int i = 0; i < value.Length - 1; i++)
        {
            if (value[i] != 0)
                return false;
        }
        // An empty array counts as zero.
        return value.Length == 0 || value[value.Length - 1] <= 1;
    }

    /// <summary>
    /// Compares big-endian unsigned values of any length by padding the shorter one with leading
    /// zeros. For example, { 0x01 } against { 0x00, 0x02 } gives -1.
    /// </summary>
    private static int CompareUnsigned(byte[] a, byte[] b)
    {
        int n = Math.Max(a.Length, b.Length);
        int offsetA = n - a.Length;
        int offsetB = n - b.Length;
        for (int i = 0; i < n; i++)
        {
            int x = i < offsetA ? 0 : a[i - offsetA];
            int y = i < offsetB ? 0 : b[i - offsetB];
            if (x != y)
                return x < y ? -1 : 1;
        }
        return 0;
    }

    [System.Security.SecuritySafeCritical]
    static NativeBuffer PointerToSafePointer(byte[] data)
    {
        if (data == null)
            throw new ArgumentNullException(StringLookup.GetString(26928));

        // Layout: the length is an int at offset 0, a pointer at offset IntPtr.Size, and the data
        // right after two pointer widths. On 64-bit the data starts at offset 16.
        NativeBuffer SecBuffer = new NativeBuffer(IntPtr.Size * 2 + data.Length);
        IntPtr bufferPtr = SecBuffer.GetPointer();

        // The pointer is computed with Int64 arithmetic so the offset works on both 32-bit and
        // 64-bit processes.
        long datacopy_location_ptr = bufferPtr.ToInt64() + IntPtr.Size * 2;

        IntPtr datacopy_location_intptr = new IntPtr(datacopy_location_ptr); //mem after 2 pointers

        SecBuffer.WriteInt32(0, data.Length); //buffer size 
        SecBuffer.WriteIntPtr(IntPtr.Size, datacopy_location_intptr); //base pointer

        Marshal.Copy(data, 0, datacopy_location_intptr, data.Length); //copy data

        return SecBuffer;
    }

    /// <summary>
    /// Sets the <see cref="DiffieHellmanParameters"/> for current DH instance.
    /// </summary>
    /// <param name="parameters">
    /// The <see cref="DiffieHellmanParameters"/> containing algorithm parametrers to import. This can
    /// be exported using ExportParameters calls.
    /// </param>
    [System.Security.SecuritySafeCritical]
    public override void ImportParameters(DiffieHellmanParameters parameters)
    {
        // Normalizing trims leading zeros first, so the size and top-bit checks below see P's real
        // length.
        var processed = DiffieHellmanBase.NormalizeParameters(parameters, true);

        this.KeySizeValue = processed.P.Length * 8;
        if (KeySizeValue % 64 != 0 || KeySizeValue < 512 || KeySizeValue > m_maxKeySize)
            throw new CryptographicException(StringLookup.GetString(77639), KeySizeValue.ToString());
        // With the zeros trimmed, a clear top bit means P is not a whole multiple of 8 bits at the
        // stated size.
        if ((processed.P[0] & 0x80) == 0)
            throw new CryptographicException(StringLookup.GetString(75878)); //highest bit of P must be set
        if (processed.G == null)
            throw new CryptographicException(StringLookup.GetString(75782), StringLookup.GetString(58776));
        if (processed.G.Length > processed.P.Length)
            throw new CryptographicException(StringLookup.GetString(75825));

        DiffieHellman2.INITIALIZE_PROVIDER_IF_IS_NOT();

        IntPtr key = IntPtr.Zero;

        try
        {
            // With X present, the given key pair is imported as is. Without X, a new X is
            // generated for the given P and G.
            if (processed.X != null)//import private key
            {
                if (processed.X.Length > processed.P.Length)
                    throw new CryptographicException(StringLookup.GetString(75973));

                using (NativeBuffer req_blob = WriteDhPrivateKeyBlob(processed))
                {
                    if (
                            FeatureFlags.ImportKeyPair(
                                m_provider,
                                req_blob.GetPointer(),
                                req_blob.Size,
                                IntPtr.Zero,
                                0,
                                out key) == 0
                    )
                    {
                        throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(75852), new object[] { Marshal.GetLastWin32Error() }));
                    }
                }

                // Keeps the trimmed parameters. Y is filled in from the imported key afterwards.
                m_params = processed;
            }
            else //generate a new key pair for the given group
            {
                byte[] p = (byte[])processed.P.Clone();
                Array.Reverse(p);

                // G is right-aligned into P's width before being reversed, so it carries
                // high-order zeros.
                byte[] g = new byte[processed.P.Length];
                processed.G.CopyTo(g, g.Length - processed.G.Length);
                Array.Reverse(g);

                //CALG_DH_EPHEM, CRYPT_PREGEN | CRYPT_EXPORTABLE
                if (FeatureFlags.GenerateKeyPair(m_provider, 0xAA02, (uint)(KeySizeValue << 16 | 0x40 | 1), out key) == 0)
                {
                    throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77675), new object[] { Marshal.GetLastWin32Error() }));
                }

                // G and P are set in that order, then the X call with a null pointer finishes the
                // pregenerated key so it can be exported.
                using ( var PointerG = PointerToSafePointer(g) )
                    if (FeatureFlags.SetKeyParameter(key, 12, PointerG.GetPointer(), 0) == 0) //KP_G
                        throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(75927), new object[] { Marshal.GetLastWin32Error() }));

                using ( var PointerP = PointerToSafePointer(p) )
                    if (FeatureFlags.SetKeyParameter(key, 11, PointerP.GetPointer(), 0) == 0) //KP_P
                        throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(75927), new object[] { Marshal.GetLastWin32Error() }));

                if (FeatureFlags.SetKeyParameter(key, 14, IntPtr.Zero, 0) == 0) //KP_X
                    throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(75927), new object[] { Marshal.GetLastWin32Error() }));

                // The generated blob's P, G and X replace the trimmed inputs, so stored values are
                // full width.
                m_params = DirectReadDhKeyBlobPrivate(key);
            }

            m_params.Y = DirectReadDhKeyBlobPublic(key);
            m_keysCalculated = true;
        }
        finally
        {
            // Runs on every path, including failures after the key was created. The handle is
            // never left open.
            if (key != IntPtr.Zero && FeatureFlags.DestroyKey(key) == 0)
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(77576), new object[] { Marshal.GetLastWin32Error() }));
        }
    }

    /// <summary>
    /// Calculates and returns the <see cref="DiffieHellmanParameters"/> for current DH instance.
    /// </summary>
    /// <param name="includePrivateParameters">Pass true if the private parameters should be exported, otherwise false.</param>
    public override DiffieHellmanParameters ExportParameters(bool includePrivateParameters)
    {
        this.GenerateKeys_IfNotGenerated();

        DiffieHellmanParameters parameters = new DiffieHellmanParameters();

        parameters.P = (byte[])m_params.P.Clone();
        parameters.G = (byte[])m_params.G.Clone();
        parameters.Y = (byte[])m_params.Y.Clone();

        // X is cloned only on request, so a public-only export leaves X null.
        if (includePrivateParameters)
            parameters.X = (byte[])m_params.X.Clone();

        return parameters;
    }

    /// <summary>
    /// SignatureAlgorithm is not implemented for Diffie-Hellman.
    /// </summary>
    /// <exception cref="T:System.NotSupportedException">
    /// This algorithm does not support signing.
    /// </exception>
    public override string SignatureAlgorithm
    {
        get { throw new NotSupportedException(StringLookup.GetString(75950)); }
    }

    /// <summary>
    /// Gets a string representing the name of the key exchange algorithm.
    /// </summary>
    public override string KeyExchangeAlgorithm
    {
        get { return StringLookup.GetString(76098); }
    }

    /// <summary>
    /// Reconstitutes a <see cref="DiffieHellman2"/> object from an XML string.
    /// </summary>
    /// <param name="xmlString">The XML string to use to reconstitute the Diffie-Hellman key pair.</param>
    public override void FromXmlString(string xmlString)
    {
        throw new NotSupportedException(StringLookup.GetString(76147));
    }

    /// <summary>
    /// Creates and returns an XML string containing the key of the current <see cref="DiffieHellman2"/> object.
    /// </summary>
    /// <param name="includePrivateParameters">true to include private parameters; otherwise, false.</param>
    public override string ToXmlString(bool includePrivateParameters)
    {
        throw new NotSupportedException(StringLookup.GetString(76147));
    }

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="System.Security.Cryptography.AsymmetricAlgorithm"/>.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
    }
}
