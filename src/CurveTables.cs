/*
 * Converts key material between ASN.1/DER structures and a binary blob, and maps ErrorCode2 kind
 * values to related kinds through lookup tables filled once in the static constructor. Every blob
 * written here starts with an 8-byte header: a big-endian 32-bit magic value, one byte holding the
 * coordinate length, and three zero bytes. Encoders and decoders come in matching pairs
 * (EncodePair/DecodePair, EncodePublicPoint/ParseKeyInfo, EncodeKeyInfo/DecodeKeyInfo). Magic
 * values in genericKinds are taken as they stand; any other magic must have Ecs or Eck in its
 * upper three bytes and a length-derived character in its low byte.
 */
using System.Collections.Generic;

internal static class CurveTables
{
    /// <summary>
    /// Magic values that skip the low-byte suffix check; HasNamedCurve and the OID choice in
    /// ParseKeyInfo depend on membership here.
    /// </summary>
    private static System.Collections.Generic.List<ErrorCode2> genericKinds;

    /// <summary>
    /// Kinds for which IsCompressible returns true: Ecd, Ecs, Ecdv and Ecdp.
    /// </summary>
    private static System.Collections.Generic.List<ErrorCode2> compressibleKinds;

    /// <summary>
    /// Kinds for which IsCompressedOnly returns true; EckShort and Eck both appear, so these kinds
    /// are never reported as compressible.
    /// </summary>
    private static System.Collections.Generic.List<ErrorCode2> compressedOnlyKinds;

    /// <summary>
    /// Maps each kind to its "v" form (Ecd and Ecdp go to Ecdv, EckShort and Eckp go to Eckv);
    /// None, Eck and Ecs map to themselves.
    /// </summary>
    private static System.Collections.Generic.Dictionary<ErrorCode2, ErrorCode2> privateBlobKinds;

    /// <summary>
    /// Maps each kind to its "p" form, mirroring privateBlobKinds; None, Eck and Ecs map to
    /// themselves.
    /// </summary>
    private static System.Collections.Generic.Dictionary<ErrorCode2, ErrorCode2> publicBlobKinds;

    /// <summary>
    /// Collapses the p and v variants onto Ecd or EckShort; the other keys map to themselves.
    /// </summary>
    private static System.Collections.Generic.Dictionary<ErrorCode2, ErrorCode2> canonicalKinds;

    /// <summary>
    /// Swaps paired kinds in both directions, so applying GetOpposite twice returns the starting
    /// kind.
    /// </summary>
    private static System.Collections.Generic.Dictionary<ErrorCode2, ErrorCode2> oppositeKinds;

    /// <summary>
    /// Exception factory created once and handed to ExpectZeroBytes wherever a run of padding bytes
    /// must be zero.
    /// </summary>
    private static System.Func<System.Exception> nonZeroPaddingError;

    /// <summary>
    /// All four dictionaries get the same nine keys, so a kind outside them makes each Get* lookup
    /// throw KeyNotFoundException.
    /// </summary>
    static CurveTables()
    {
        System.Collections.Generic.List<ErrorCode2> list = new System.Collections.Generic.List<ErrorCode2>();
        list.Add(ErrorCode2.Ecdv);
        list.Add(ErrorCode2.Ecdp);
        list.Add(ErrorCode2.Eckv);
        list.Add(ErrorCode2.Eckp);
        list.Add(ErrorCode2.Ecd);
        list.Add(ErrorCode2.EckShort);
        genericKinds = list;

        List<ErrorCode2> list2 = new List<ErrorCode2>();
        list2.Add(ErrorCode2.Ecd);
        list2.Add(ErrorCode2.Ecs);
        list2.Add(ErrorCode2.Ecdv);
        list2.Add(ErrorCode2.Ecdp);
        compressibleKinds = list2;

        List<ErrorCode2> list3 = new List<ErrorCode2>();
        list3.Add(ErrorCode2.EckShort);
        list3.Add(ErrorCode2.Eck);
        list3.Add(ErrorCode2.Eckv);
        list3.Add(ErrorCode2.Eckp);
        compressedOnlyKinds = list3;

        Dictionary<ErrorCode2, ErrorCode2> dictionary = new Dictionary<ErrorCode2, ErrorCode2>();
        dictionary.Add(ErrorCode2.None, ErrorCode2.None);
        dictionary.Add(ErrorCode2.Ecd, ErrorCode2.EckShort);
        dictionary.Add(ErrorCode2.EckShort, ErrorCode2.Ecd);
        dictionary.Add(ErrorCode2.Ecdp, ErrorCode2.Eckp);
        dictionary.Add(ErrorCode2.Ecdv, ErrorCode2.Eckv);
        dictionary.Add(ErrorCode2.Eckp, ErrorCode2.Ecdp);
        dictionary.Add(ErrorCode2.Eckv, ErrorCode2.Ecdv);
        dictionary.Add(ErrorCode2.Eck, ErrorCode2.Ecs);
        dictionary.Add(ErrorCode2.Ecs, ErrorCode2.Eck);
        oppositeKinds = dictionary;

        Dictionary<ErrorCode2, ErrorCode2> dictionary2 = new Dictionary<ErrorCode2, ErrorCode2>();
        dictionary2.Add(ErrorCode2.None, ErrorCode2.None);
        dictionary2.Add(ErrorCode2.Ecd, ErrorCode2.Ecd);
        dictionary2.Add(ErrorCode2.EckShort, ErrorCode2.EckShort);
        dictionary2.Add(ErrorCode2.Ecdp, ErrorCode2.Ecd);
        dictionary2.Add(ErrorCode2.Ecdv, ErrorCode2.Ecd);
        dictionary2.Add(ErrorCode2.Eckp, ErrorCode2.EckShort);
        dictionary2.Add(ErrorCode2.Eckv, ErrorCode2.EckShort);
        dictionary2.Add(ErrorCode2.Eck, ErrorCode2.Eck);
        dictionary2.Add(ErrorCode2.Ecs, ErrorCode2.Ecs);
        canonicalKinds = dictionary2;

        Dictionary<ErrorCode2, ErrorCode2> dictionary3 = new Dictionary<ErrorCode2, ErrorCode2>();
        dictionary3.Add(ErrorCode2.None, ErrorCode2.None);
        dictionary3.Add(ErrorCode2.Ecd, ErrorCode2.Ecdv);
        dictionary3.Add(ErrorCode2.EckShort, ErrorCode2.Eckv);
        dictionary3.Add(ErrorCode2.Ecdp, ErrorCode2.Ecdv);
        dictionary3.Add(ErrorCode2.Ecdv, ErrorCode2.Ecdv);
        dictionary3.Add(ErrorCode2.Eckp, ErrorCode2.Eckv);
        dictionary3.Add(ErrorCode2.Eckv, ErrorCode2.Eckv);
        dictionary3.Add(ErrorCode2.Eck, ErrorCode2.Eck);
        dictionary3.Add(ErrorCode2.Ecs, ErrorCode2.Ecs);
        privateBlobKinds = dictionary3;

        Dictionary<ErrorCode2, ErrorCode2> dictionary4 = new Dictionary<ErrorCode2, ErrorCode2>();
        dictionary4.Add(ErrorCode2.None, ErrorCode2.None);
        dictionary4.Add(ErrorCode2.Ecd, ErrorCode2.Ecdp);
        dictionary4.Add(ErrorCode2.EckShort, ErrorCode2.Eckp);
        dictionary4.Add(ErrorCode2.Ecdp, ErrorCode2.Ecdp);
        dictionary4.Add(ErrorCode2.Ecdv, ErrorCode2.Ecdp);
        dictionary4.Add(ErrorCode2.Eckp, ErrorCode2.Eckp);
        dictionary4.Add(ErrorCode2.Eckv, ErrorCode2.Eckp);
        dictionary4.Add(ErrorCode2.Eck, ErrorCode2.Eck);
        dictionary4.Add(ErrorCode2.Ecs, ErrorCode2.Ecs);
        publicBlobKinds = dictionary4;
        nonZeroPaddingError = new System.Func<System.Exception>(CreateNonZeroPaddingException);
    }

    /// <summary>
    /// Example: Ecdp gives Eckp, and Eckp gives back Ecdp.
    /// </summary>
    public static ErrorCode2 GetOpposite(this ErrorCode2 kind)
        => oppositeKinds[kind];

    /// <summary>
    /// Example: Eckv gives EckShort; Eck stays Eck.
    /// </summary>
    public static ErrorCode2 GetCanonical(this ErrorCode2 kind)
        => canonicalKinds[kind];

    public static bool IsCompressible(this ErrorCode2 kind)
        => compressibleKinds.Contains(kind);

    public static bool IsCompressedOnly(this ErrorCode2 kind)
        => compressedOnlyKinds.Contains(kind);

    /// <summary>
    /// Example: Ecd gives Ecdv, and an existing v kind is returned unchanged.
    /// </summary>
    public static ErrorCode2 GetPrivateBlobKind(this ErrorCode2 kind)
        => privateBlobKinds[kind];

    public static ErrorCode2 GetPublicBlobKind(this ErrorCode2 kind)
        => publicBlobKinds[kind];

    /// <summary>
    /// Builds a blob of 8 + 3 × keyLength bytes: header, public bytes, keyLength zero bytes, then
    /// the private bytes. The kind is written as given, without the suffix that other encoders add.
    /// </summary>
    public static byte[] EncodePair(byte[] privateKey, byte[] publicKey, ErrorCode2 kind, int keyLength)
    {
        // The incoming private key is expected as an encoded OCTET STRING; only its content goes
        // into the blob, and DecodePair wraps it again.
        privateKey = OctetStringValue.Decode(privateKey).Content;
        // A single zero buffer serves both as the missing public key and as the padding between
        // the two halves.
        byte[] zeros = new byte[keyLength];
        if (publicKey != null)
        {
            if (publicKey.Length != keyLength) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89171));
        }
        else
        {
            publicKey = zeros;
        }

        // Example: keyLength 32 requires a 32-byte private value and produces 104 bytes in all.
        if (privateKey.Length != keyLength) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89206));
        BinaryBuffer buffer = new BinaryBuffer();
        buffer.WriteInt32BigEndian((int)kind);
        // The length byte stores one coordinate length, so values above 255 would not fit.
        buffer.WriteByte((byte)privateKey.Length);
        buffer.WriteByte(0);
        buffer.WriteByte(0);
        buffer.WriteByte(0);
        buffer.WriteBytes(publicKey);
        buffer.WriteBytes(zeros);
        buffer.WriteBytes(privateKey);
        return buffer.ToArray();
    }

    /// <summary>
    /// Reverses EncodePair, returning the private key wrapped as an OCTET STRING and the public
    /// bytes raw.
    /// </summary>
    public static void DecodePair(byte[] blob, out byte[] privateKey, out byte[] publicKey)
    {
        BinaryBuffer reader = new BinaryBuffer(blob);
        int magic = reader.ReadInt32BigEndian();
        // Only exact Ecdv or Eckv magics are accepted; EncodePair does not check its kind, so a
        // blob written with another kind fails here.
        if (magic != (int)ErrorCode2.Ecdv && magic != (int)ErrorCode2.Eckv) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89112));
        int length = reader.ReadByte();
        // The three header padding bytes are skipped without being checked, unlike the middle
        // padding block.
        reader.Advance(3);
        // Header plus three equal blocks; for length 48 the blob must be 152 bytes.
        int expectedLength = 8 + length * 3;
        if (blob.Length != expectedLength) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89143));
        publicKey = new byte[length];
        reader.ReadBytes(publicKey, 0, length);
        // The block between public and private bytes must be all zero or nonZeroPaddingError is
        // thrown.
        reader.ExpectZeroBytes(length, nonZeroPaddingError);
        privateKey = new byte[length];
        reader.ReadBytes(privateKey, 0, length);
        privateKey = new OctetStringValue(privateKey).EncodeToBytes();
    }

    /// <summary>
    /// Takes a DER-encoded structure holding a private value and a public point and writes header,
    /// point without its leading byte, then the private value, giving 8 + 3 × length bytes.
    /// </summary>
    public static byte[] EncodePublicPoint(byte[] encoded, ErrorCode2 kind, int keyLength)
    {
        AlgorithmInfo info = new AlgorithmInfo();
        Asn1DecodingStream.Decode(info, encoded);
        byte[] privateValue = info.PrivateKey.Content;
        int length = privateValue.Length;
        // For non-generic kinds the suffix is computed here, before the length check, so an
        // unsupported length makes GetMagicSuffix throw first.
        byte suffix = IsGeneric(kind) ? (byte)0 : GetMagicSuffix(length, true);
        if (length != keyLength) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89304));
        byte[] point = info.PublicKey.Content;
        if (point.Length == 0) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89343));
        // The point must start with byte 4; only the bytes after it are stored, and ParseKeyInfo
        // puts the 4 back.
        if (point[0] != 4) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89320));
        // Example: a 32-byte private value needs a 65-byte point.
        if (point.Length != privateValue.Length * 2 + 1) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89236));
        BinaryBuffer buffer = new BinaryBuffer();
        // ORing puts the suffix into the low byte, which kind is expected to leave zero.
        buffer.WriteInt32BigEndian((int)kind | suffix);
        buffer.WriteByte((byte)privateValue.Length);
        buffer.WriteByte(0);
        buffer.WriteByte(0);
        buffer.WriteByte(0);
        buffer.WriteBytes(point, 1, point.Length - 1);
        buffer.WriteBytes(privateValue);
        return buffer.ToArray();
    }

    /// <summary>
    /// Inverse of EncodePublicPoint: validates the header, picks an OID from the length, rebuilds
    /// the point and private value, and returns them DER-encoded.
    /// </summary>
    public static byte[] ParseKeyInfo(byte[] blob)
    {
        BinaryBuffer reader = new BinaryBuffer(blob);
        int magic = reader.ReadInt32BigEndian();
        // The mask clears the low byte, leaving the family to compare with Ecs or Eck.
        ErrorCode2 family = (ErrorCode2)(int)(magic & 4294967040L);
        byte length = reader.ReadByte();
        reader.Advance(3);
        string oid;
        // The generic test uses the whole magic, so a generic magic carrying a suffix byte falls
        // through to the family checks.
        if (IsGeneric((ErrorCode2)magic))
        {
            oid = GetGenericCurveOid(length);
        }
        else
        {
            if (family != ErrorCode2.Ecs && family != ErrorCode2.Eck) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89112));
            byte suffix = GetMagicSuffix(length, true);
            // Example: length 66 gives digit 5, incremented to 6 for private, so the low byte must
            // be 54.
            if ((magic & 255) != suffix) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89112));
            oid = GetNamedCurveOid(length);
        }

        // Restores the leading 4 removed by EncodePublicPoint, followed by both coordinates.
        byte[] point = new byte[1 + length * 2];
        point[0] = 4;
        reader.ReadBytes(point, 1, length * 2);
        byte[] privateValue = new byte[length];
        reader.ReadBytes(privateValue, 0, length);
        // Trailing bytes after the private value are rejected, so blob length must be exactly 8 +
        // 3 × length.
        if (reader.Position2 != reader.Length) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89269));
        AlgorithmInfo info = new AlgorithmInfo(privateValue, point, (Rebex.Security.Cryptography.ObjectIdentifier)oid);
        return DerWriter.Encode(info);
    }

    /// <summary>
    /// Accepts only lengths 32, 48 and 64; any other length throws.
    /// </summary>
    private static string GetGenericCurveOid(int length)
    {
        string oid;
        switch (length)
        {
            case 32:
                oid = StringLookup.GetString(6541);
                break;
            case 48:
                oid = StringLookup.GetString(6751);
                break;
            case 64:
                oid = StringLookup.GetString(6768);
                break;
            default:
                throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89424));
        }

        return oid;
    }

    /// <summary>
    /// Accepts 32, 48 and 66, the same lengths GetMagicSuffix supports.
    /// </summary>
    private static string GetNamedCurveOid(int length)
    {
        string oid;
        switch (length)
        {
            case 32:
                oid = StringLookup.GetString(20762);
                break;
            case 48:
                oid = StringLookup.GetString(20742);
                break;
            case 66:
                oid = StringLookup.GetString(20793);
                break;
            default:
                throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89424));
        }

        return oid;
    }

    /// <summary>
    /// Writes a public-only blob; when isSingleCoordinate is true the key is one raw coordinate
    /// followed by keyLength zero bytes, otherwise it is a prefixed point whose first byte is
    /// dropped.
    /// </summary>
    public static byte[] EncodeKeyInfo(byte[] key, ErrorCode2 kind, int keyLength, bool isSingleCoordinate)
    {
        int length;
        byte suffix;
        if (!isSingleCoordinate)
        {
            // The coordinate length comes from EcPointCodec rather than from key.Length.
            length = EcPointCodec.GetCoordinateLength(key);
            suffix = IsGeneric(kind) ? (byte)0 : GetMagicSuffix(length, false);
        }
        else
        {
            // Single-coordinate blobs get suffix 0 even for non-generic kinds.
            length = key.Length;
            suffix = 0;
        }

        if (length != keyLength) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89304));
        BinaryBuffer buffer = new BinaryBuffer();
        buffer.WriteInt32BigEndian((int)kind | suffix);
        buffer.WriteByte((byte)length);
        buffer.WriteByte(0);
        buffer.WriteByte(0);
        buffer.WriteByte(0);
        if (!isSingleCoordinate)
        {
            // Skipping byte 0 stores 2 × length bytes, which DecodeKeyInfo rebuilds with a leading
            // 4.
            buffer.WriteBytes(key, 1, key.Length - 1);
        }
        else
        {
            // Zero padding keeps the blob at 8 + 2 × length bytes, the same size as the point
            // form.
            buffer.WriteBytes(key);
            byte[] padding = new byte[keyLength];
            buffer.WriteBytes(padding);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Reverses EncodeKeyInfo; isSingleCoordinate must match the flag used when the blob was
    /// written, because it decides how the body is read.
    /// </summary>
    public static byte[] DecodeKeyInfo(byte[] blob, bool isSingleCoordinate)
    {
        BinaryBuffer reader = new BinaryBuffer(blob);
        int magic = reader.ReadInt32BigEndian();
        int length = reader.ReadByte();
        reader.Advance(3);
        // Non-generic magics must carry the public suffix (digit without increment), e.g. length
        // 32 needs low byte 49.
        if (!IsGeneric((ErrorCode2)magic))
        {
            ErrorCode2 family = (ErrorCode2)(int)(magic & 4294967040L);
            if (family != ErrorCode2.Ecs && family != ErrorCode2.Eck) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89467));
            byte suffix = GetMagicSuffix(length, false);
            if ((magic & 255) != suffix) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89467));
        }

        byte[] key;
        // The single coordinate is followed by length bytes that must all be zero.
        if (isSingleCoordinate)
        {
            key = new byte[length];
            reader.ReadBytes(key, 0, length);
            reader.ExpectZeroBytes(length, nonZeroPaddingError);
        }
        else
        {
            key = new byte[1 + length * 2];
            key[0] = 4;
            reader.ReadBytes(key, 1, length * 2);
        }

        // Any bytes left after the body make the blob invalid.
        if (reader.Position2 != reader.Length) throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89371));
        return key;
    }

    /// <summary>
    /// Returns true exactly when the whole magic is in genericKinds; nothing past the first four
    /// bytes is read.
    /// </summary>
    public static bool HasNamedCurve(byte[] blob)
    {
        BinaryBuffer reader = new BinaryBuffer(blob);
        int magic = reader.ReadInt32BigEndian();
        return IsGeneric((ErrorCode2)magic);
    }

    private static bool IsGeneric(ErrorCode2 kind)
        => genericKinds.Contains(kind);

    /// <summary>
    /// Maps length 32, 48 or 66 to digit 1, 3 or 5, adding one for private blobs; adding 48 turns
    /// the digit into its ASCII character, so length 48 public gives 51 and private gives 52.
    /// </summary>
    private static byte GetMagicSuffix(int length, bool isPrivate)
    {
        int digit;
        switch (length)
        {
            case 32:
                digit = 1;
                break;
            case 48:
                digit = 3;
                break;
            case 66:
                digit = 5;
                break;
            default:
                throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89424));
        }

        if (isPrivate)
        {
            digit++;
        }

        return (byte)(digit + 48);
    }

    private static System.Exception CreateNonZeroPaddingException()
        => new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89399));
}
