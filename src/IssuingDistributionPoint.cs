/*
 * Decodes and re-encodes a sequence of six optional, context-tagged fields: tags 0 to 5 hold a
 * NameValue, four booleans and a reason bit string. AddChild creates the node for whichever tag
 * arrives and keeps it in a field, so a field stays null when its tag is absent. The getters turn
 * an absent field into false or into empty flags. Accept writes back only the fields that are
 * present.
 */
using Asn1 = Rebex.Security.Cryptography.Asn1;

internal class IssuingDistributionPoint : Asn1.IAsn1Node
{
    private NameValue version;

    private BooleanNode hasAuthorityKeyId;

    private BooleanNode hasIssuerAltName;

    private BitStringNode reasonFlags;

    private BooleanNode hasDistributionPoint;

    private BooleanNode hasFreshestCrl;

    public NameValue Version
    {
        get
        {
            return version;
        }
    }

    public bool HasAuthorityKeyId
    {
        get
        {
            // An absent boolean reads as false, the same answer as an explicit false value.
            if (hasAuthorityKeyId == null)
            {
                return false;
            }
            return hasAuthorityKeyId.GetValue();
        }
    }

    public bool HasIssuerAltName
    {
        get
        {
            if (hasIssuerAltName == null)
            {
                return false;
            }
            return hasIssuerAltName.GetValue();
        }
    }

    public bool HasDistributionPoint
    {
        get
        {
            if (hasDistributionPoint == null)
            {
                return false;
            }
            return hasDistributionPoint.GetValue();
        }
    }

    public bool HasFreshestCrl
    {
        get
        {
            if (hasFreshestCrl == null)
            {
                return false;
            }
            return hasFreshestCrl.GetValue();
        }
    }

    public ExtensionFlags ReasonFlags
    {
        get
        {
            // Absent reasons give the zero flags value. Otherwise the bit string's ToUInt16Value
            // result is cast straight to ExtensionFlags.
            if (reasonFlags == null)
            {
                return default(ExtensionFlags);
            }
            return (ExtensionFlags)reasonFlags.ToUInt16Value();
        }
    }

    void Asn1.IAsn1Node.WriteTag(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1.Asn1Type.Sequence, tagType, constructed);
    }

    Asn1.IAsn1Node Asn1.IAsn1Node.AddChild(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        int num = index;
        Asn1.IAsn1Node result;
        // Indexes 65536 through 65541 are paired with context tags 0 through 5, one per field.
        // Each case wraps the new node in a TaggedNode with that tag, and any other index yields
        // null. A repeated tag replaces the node created earlier.
        switch (num)
        {
            case 65536:
                version = new NameValue();
                result = new TaggedNode(version, 0);
                break;
            case 65537:
                hasAuthorityKeyId = new BooleanNode();
                result = new TaggedNode(hasAuthorityKeyId, 1);
                break;
            case 65538:
                hasIssuerAltName = new BooleanNode();
                result = new TaggedNode(hasIssuerAltName, 2);
                break;
            case 65539:
                reasonFlags = new BitStringNode();
                result = new TaggedNode(reasonFlags, 3);
                break;
            case 65540:
                hasDistributionPoint = new BooleanNode();
                result = new TaggedNode(hasDistributionPoint, 4);
                break;
            case 65541:
                hasFreshestCrl = new BooleanNode();
                result = new TaggedNode(hasFreshestCrl, 5);
                break;
            default:
                result = null;
                break;
        }
        return result;
    }

    /// <summary>
    /// Every field is optional, so nothing is checked once decoding ends.
    /// </summary>
    void Asn1.IAsn1Node.Close2()
    {
    }

    void Asn1.IAsn1Node.WriteContent(byte[] data, int offset, int tagLength)
    {
    }

    void Asn1.IAsn1Node.Accept(DerWriter writer)
    {
        // Fields are written in tag order 0 to 5, and only when present, matching the tags
        // AddChild accepts. A decoded structure therefore writes back the same set of fields it
        // was read with.
        if (version != null)
        {
            writer.WriteContextNode(0, version);
        }
        if (hasAuthorityKeyId != null)
        {
            writer.WriteContextNode(1, hasAuthorityKeyId);
        }
        if (hasIssuerAltName != null)
        {
            writer.WriteContextNode(2, hasIssuerAltName);
        }
        if (reasonFlags != null)
        {
            writer.WriteContextNode(3, reasonFlags);
        }
        if (hasDistributionPoint != null)
        {
            writer.WriteContextNode(4, hasDistributionPoint);
        }
        if (hasFreshestCrl != null)
        {
            writer.WriteContextNode(5, hasFreshestCrl);
        }
    }
}
