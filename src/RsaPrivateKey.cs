/*
 * Holds an RSA private key as nine integers plus an optional tenth element, and converts it
 * between DER, .NET RSAParameters and binary blobs. The RSAParameters constructor computes the
 * exponents d mod (p-1) and d mod (q-1) when DP or DQ is missing, and the blob constructor always
 * computes them. ToParameters sizes each value from the modulus length. During decoding AddChild
 * maps elements by position, Close2 requires at least the coefficient, and Accept writes nine or
 * ten elements.
 */
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class RsaPrivateKey : IAsn1Node
{
    private readonly IntegerValue _version = new IntegerValue();
    private readonly IntegerValue _modulus = new IntegerValue();
    private readonly IntegerValue _publicExponent = new IntegerValue();
    private readonly IntegerValue _privateExponent = new IntegerValue();
    private readonly IntegerValue _prime1 = new IntegerValue();
    private readonly IntegerValue _prime2 = new IntegerValue();
    private readonly IntegerValue _exponent1 = new IntegerValue();
    private readonly IntegerValue _exponent2 = new IntegerValue();
    private readonly IntegerValue _coefficient = new IntegerValue();
    /// <summary>
    /// Set only when decoding meets a tenth element; Accept writes it back only when it is set.
    /// </summary>
    private ContentNode _otherPrimeInfos;
    private bool _complete;

    public RsaPrivateKey()
    {
    }

    public RsaPrivateKey(RSAParameters parameters)
    {
        this._version = new IntegerValue(0);
        this._modulus = new IntegerValue(parameters.Modulus, false);
        this._publicExponent = new IntegerValue(parameters.Exponent, false);
        this._privateExponent = new IntegerValue(parameters.D, false);
        this._prime1 = new IntegerValue(parameters.P, false);
        this._prime2 = new IntegerValue(parameters.Q, false);
        // When either DP or DQ is missing, both are recomputed. For example, with p = 11, q = 13
        // and d = 103: p-1 = 10 gives dp = 3, and q-1 = 12 gives dq = 7.
        if (parameters.DP == null || parameters.DQ == null)
        {
            LargeInteger pMinusOne = LargeInteger.FromUnsignedBytes(parameters.P) - 1;
            LargeInteger qMinusOne = LargeInteger.FromUnsignedBytes(parameters.Q) - 1;
            LargeInteger d = LargeInteger.FromUnsignedBytes(parameters.D);
            LargeInteger dp = d.ModPositive(pMinusOne);
            LargeInteger dq = d.ModPositive(qMinusOne);
            this._exponent1 = new IntegerValue(dp.ToByteArray(false), false);
            this._exponent2 = new IntegerValue(dq.ToByteArray(false), false);
        }
        else
        {
            this._exponent1 = new IntegerValue(parameters.DP, false);
            this._exponent2 = new IntegerValue(parameters.DQ, false);
        }
        // InverseQ is copied as given, whatever happened to DP and DQ.
        this._coefficient = new IntegerValue(parameters.InverseQ, false);
    }

    internal RsaPrivateKey(BinaryReader publicReader, BinaryReader privateReader)
    {
        // The public reader gives the type name, then the exponent, then the modulus, with the
        // exponent first. The private reader gives d, p, q and InverseQ.
        byte[] keyType = PrivateKeyInfo.ReadBlob(publicReader);
        if (keyType.Length != 7)
        {
            if (TextEncodings.AsciiEncoding.GetString(keyType, 0, keyType.Length) != StringLookup.GetString(22367))
            {
                throw new CryptographicException(StringLookup.GetString(80651));
            }
        }
        byte[] exponent = PrivateKeyInfo.ReadBlob(publicReader);
        byte[] modulus = PrivateKeyInfo.ReadBlob(publicReader);
        byte[] privateExponent = PrivateKeyInfo.ReadBlob(privateReader);
        byte[] p = PrivateKeyInfo.ReadBlob(privateReader);
        byte[] q = PrivateKeyInfo.ReadBlob(privateReader);
        byte[] inverseQ = PrivateKeyInfo.ReadBlob(privateReader);
        this._version = new IntegerValue(0);
        this._modulus = new IntegerValue(modulus, false);
        this._publicExponent = new IntegerValue(exponent, false);
        this._privateExponent = new IntegerValue(privateExponent, false);
        this._prime1 = new IntegerValue(p, false);
        this._prime2 = new IntegerValue(q, false);
        this._coefficient = new IntegerValue(inverseQ, false);
        // The blob carries no DP or DQ, so both are always derived here as d mod (p-1) and d mod
        // (q-1).
        LargeInteger pMinusOne = LargeInteger.FromUnsignedBytes(p) - 1;
        LargeInteger qMinusOne = LargeInteger.FromUnsignedBytes(q) - 1;
        LargeInteger d = LargeInteger.FromUnsignedBytes(privateExponent);
        LargeInteger dp = d.ModPositive(pMinusOne);
        LargeInteger dq = d.ModPositive(qMinusOne);
        this._exponent1 = new IntegerValue(dp.ToByteArray(false), false);
        this._exponent2 = new IntegerValue(dq.ToByteArray(false), false);
    }

    public RSAParameters ToParameters()
    {
        var parameters = new RSAParameters();
        parameters.Modulus = IntegerValue.GetCanonicalBytes(this._modulus.Content);
        parameters.Exponent = IntegerValue.GetCanonicalBytes(this._publicExponent.Content);
        // D is sized against the full modulus length, and the remaining values against half of it.
        // A 256-byte modulus gives 256 for D and 128 for P through InverseQ; an odd length such as
        // 257 halves to 128. ExtractBytes receives that length and that length plus one.
        int length = parameters.Modulus.Length;
        parameters.D = IntegerValue.ExtractBytes(this._privateExponent.Content, length, length + 1);
        length /= 2;
        parameters.P = IntegerValue.ExtractBytes(this._prime1.Content, length, length + 1);
        parameters.Q = IntegerValue.ExtractBytes(this._prime2.Content, length, length + 1);
        parameters.DP = IntegerValue.ExtractBytes(this._exponent1.Content, length, length + 1);
        parameters.DQ = IntegerValue.ExtractBytes(this._exponent2.Content, length, length + 1);
        parameters.InverseQ = IntegerValue.ExtractBytes(this._coefficient.Content, length, length + 1);
        return parameters;
    }

    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
    {
        // Positions 0 to 8 map to the nine integers in key order. Position 9 creates a node for
        // the optional tenth element, and anything after it gets null.
        switch (index)
        {
            case 0:
                return this._version;

            case 1:
                return this._modulus;

            case 2:
                return this._publicExponent;

            case 3:
                return this._privateExponent;

            case 4:
                return this._prime1;

            case 5:
                return this._prime2;

            case 6:
                return this._exponent1;

            case 7:
                return this._exponent2;

            case 8:
                // The coefficient is the last required element, so reaching it marks the key
                // complete.
                this._complete = true;
                return this._coefficient;

            case 9:
                this._otherPrimeInfos = new ContentNode();
                return this._otherPrimeInfos;
        }
        return null;
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        // A sequence that ended before the coefficient throws.
        if (!this._complete)
        {
            throw new CryptographicException(StringLookup.GetString(80690));
        }
    }

    public void Accept(DerWriter writer)
    {
        IAsn1Node[] items;
        // The tenth element is written only when decoding supplied one; otherwise exactly nine
        // integers go out, in the order AddChild reads them.
        if (this._otherPrimeInfos != null)
        {
            items = new IAsn1Node[10];
            items[0] = this._version;
            items[1] = this._modulus;
            items[2] = this._publicExponent;
            items[3] = this._privateExponent;
            items[4] = this._prime1;
            items[5] = this._prime2;
            items[6] = this._exponent1;
            items[7] = this._exponent2;
            items[8] = this._coefficient;
            items[9] = this._otherPrimeInfos;
            writer.WriteSequenceItems(items);
        }
        else
        {
            items = new IAsn1Node[9];
            items[0] = this._version;
            items[1] = this._modulus;
            items[2] = this._publicExponent;
            items[3] = this._privateExponent;
            items[4] = this._prime1;
            items[5] = this._prime2;
            items[6] = this._exponent1;
            items[7] = this._exponent2;
            items[8] = this._coefficient;
            writer.WriteSequenceItems(items);
        }
    }
}
