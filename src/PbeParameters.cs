/*
 * Holds the two algorithm identifiers of a password-based encryption parameter set, the key
 * derivation first and the encryption scheme second. EncryptedPrivateKeyInfo builds one when
 * encrypting, and decodes one in Decrypt to find the derivation and the cipher. During decoding
 * each identifier is created when its position arrives. Close2 requires both identifiers, and
 * Accept writes them in the same order.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class PbeParameters : IAsn1Node
{
    private AlgorithmIdentifier _keyDerivation;
    private AlgorithmIdentifier _encryptionScheme;

    public AlgorithmIdentifier KeyDerivation
    {
        get
        {
            return this._keyDerivation;
        }
    }

    public AlgorithmIdentifier EncryptionScheme
    {
        get
        {
            return this._encryptionScheme;
        }
    }

    public PbeParameters()
    {
    }

    /// <summary>
    /// The references are stored as given, with no null check.
    /// </summary>
    public PbeParameters(AlgorithmIdentifier keyDerivation, AlgorithmIdentifier encryptionScheme)
    {
        this._keyDerivation = keyDerivation;
        this._encryptionScheme = encryptionScheme;
    }

    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
    {
        // Position 0 is the key derivation and position 1 the encryption scheme; each gets a new
        // identifier, and later elements get null.
        switch (index)
        {
            case 0:
                this._keyDerivation = new AlgorithmIdentifier();
                return this._keyDerivation;
            case 1:
                this._encryptionScheme = new AlgorithmIdentifier();
                return this._encryptionScheme;
        }
        return null;
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        // Each missing identifier throws its own message, checked in sequence order.
        if (this._keyDerivation == null)
        {
            throw new CryptographicException(StringLookup.GetString(80569));
        }
        if (this._encryptionScheme == null)
        {
            throw new CryptographicException(StringLookup.GetString(80706));
        }
    }

    void IAsn1Node.Accept(DerWriter writer)
    {
        // Uses the same order as AddChild, so encoding and decoding agree.
        var items = new IAsn1Node[2];
        items[0] = this._keyDerivation;
        items[1] = this._encryptionScheme;
        writer.WriteSequenceItems(items);
    }
}
