/*
 * Holds an ASN.1 extension made of an object identifier and an optional content node. It is filled
 * either from an OID plus DER octets, or by a decoder driving the IAsn1Node callbacks. It is
 * written back as a DER SEQUENCE of one or two items.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

internal class Extension:IAsn1Node
{
	private Asn1Oid contentType;
	private ContentNode content;

	/// <summary>
	/// Leaves both fields null, for use by Clone and by decoding through AddChild.
	/// </summary>
	internal Extension()
	{
	}

	public Extension(ObjectIdentifier asnType):this(asnType,null)
	{
	}

	public Extension(ObjectIdentifier asnType,byte[] octets)
	{
		contentType=new Asn1Oid(asnType);
		if(octets!=null)
		{
			ContentNode os=new ContentNode();
			Asn1DecodingStream.Decode(os,octets);
			content=os;
		}
	}

	public ObjectIdentifier ObjectId
	{
		get{return contentType.Oid;}
	}

	public byte[] Value
	{
		get
		{
			if(content==null)
			{
				return null;
			}
			return content.Data;
		}
	}

	internal Extension Clone()
	{
		Extension copy=new Extension();
		// The Asn1Oid instance is shared with the source, while the content node is cloned.
		copy.contentType=contentType;
		if(content!=null)
		{
			copy.content=content.Clone();
		}
		return copy;
	}

	#region IAsn1Node Members

	void IAsn1Node.WriteTag(Asn1Type type,bool constructed,int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence,type,constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
	{
		// Child 0 becomes the OID and child 1 the content; any further child gets null.
		switch(index)
		{
			case 0:
				contentType=new Asn1Oid();
				return contentType;
			case 1:
				content=new ContentNode();
				return content;
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] data,int index,int length)
	{
		// no direct data
	}

	void IAsn1Node.Close2()
	{
		// Checked when decoding closes, because ObjectId and Accept both read the OID; the content
		// may stay absent.
		if(contentType==null)
		{
			throw new CryptographicException("required content type is missing");
		}
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		if(content==null)
		{
			writer.WriteSequenceItems(new IAsn1Node[]{contentType});
		}
		else
		{
			writer.WriteSequenceItems(new IAsn1Node[]{contentType,content});
		}
	}

	#endregion
}
