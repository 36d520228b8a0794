#region Using directives

using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

#endregion

//RecipientEncryptedKeys ::= SEQUENCE OF RecipientEncryptedKey

/// <summary>
/// Represents the ASN <c>SEQUENCE OF RecipientEncryptedKey</c> type.
/// </summary>
/// <exclude/>
internal class RecipientEncryptedKeyCollection : Asn1Collection <RecipientEncryptedKey>, IAsn1Node
{
	public RecipientEncryptedKeyCollection (): base(Asn1Type.Sequence)
	{
	}

	#region IAsn1Node members
	IAsn1Node IAsn1Node.AddChild (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier) 
	{
		// Every child is treated as a RecipientEncryptedKey regardless of its tag.
		RecipientEncryptedKey result = new RecipientEncryptedKey();
		InnerList.Add (result);
		return result;
	}
	#endregion IAsn1Node members
}
