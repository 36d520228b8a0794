/*
 * Holds a set of certificate revocation lists. Decoding appends a new list for each child element,
 * and Close2 then decodes the content of every list once the set is complete.
 */
namespace Rebex.Security.Cryptography.Pkcs;

internal class CertificateRevocationListCollection : Asn1Collection<CertificateRevocationList>, Asn1.IAsn1Node
{
    internal CertificateRevocationListCollection()
        : base(Asn1.Asn1Type.Set)
    {
    }

    Asn1.IAsn1Node Asn1.IAsn1Node.AddChild(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        // The tag and index are ignored, so every child element is taken as a list.
        CertificateRevocationList certificateRevocationList = new CertificateRevocationList();
        InnerList.Add(certificateRevocationList);
        return certificateRevocationList;
    }

    internal CertificateRevocationListCollection Copy()
    {
        // Builds a new set and adds each of this set's lists to it in order.
        CertificateRevocationListCollection certificateRevocationListCollection = new CertificateRevocationListCollection();
        foreach (CertificateRevocationList item in this)
        {
            certificateRevocationListCollection.Add(item);
        }
        return certificateRevocationListCollection;
    }

    /// <summary>
    /// Once the set is fully decoded, DecodeContent is run on every contained list.
    /// </summary>
    void Asn1.IAsn1Node.Close2()
    {
        for (int i = 0; i < base.Count; i++)
        {
            this[i].DecodeContent();
        }
    }
}
