/*
 * Holds a salt octet string and an integer iteration count, read and written as a two-element
 * SEQUENCE. EncryptedPrivateKeyInfo uses it for PBKDF2 parameters and, in Decrypt, also for the
 * outer parameters of the other schemes, which are read in the same shape.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

internal class Pbkdf2Parameters : IAsn1Node
{
    /// <summary>
    /// The initializers give the decoding constructor empty nodes; the two-argument constructor
    /// replaces them.
    /// </summary>
    private readonly OctetStringValue _salt = new OctetStringValue();
    private readonly IntegerValue _iterationCount = new IntegerValue();
    private bool _complete;

    public byte[] GetSalt()
    {
        // Returns a clone, so a caller that changes the array leaves the stored salt unchanged.
        return (byte[])this._salt.Content.Clone();
    }

    public int IterationCount
    {
        get
        {
            return this._iterationCount.ToInt32();
        }
    }

    public Pbkdf2Parameters()
    {
    }

    public Pbkdf2Parameters(byte[] salt, int iterationCount)
    {
        this._salt = new OctetStringValue(salt);
        this._iterationCount = new IntegerValue(iterationCount);
    }

    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
    {
        // The salt is at position 0. The iteration count at position 1 marks the set complete, and
        // any element after it gets null.
        switch (index)
        {
            case 0:
                return this._salt;

            case 1:
                this._complete = true;
                return this._iterationCount;
        }
        return null;
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        // A sequence without an iteration count throws.
        if (!this._complete)
        {
            throw new CryptographicException(StringLookup.GetString(80527));
        }
    }

    void IAsn1Node.Accept(DerWriter writer)
    {
        var items = new IAsn1Node[2];
        items[0] = this._salt;
        items[1] = this._iterationCount;
        writer.WriteSequenceItems(items);
    }
}
