/*
 * Holds a SEQUENCE of GeneralName choices, each stored as an Asn1TaggedNode whose tag number
 * selects the kind of inner value. During decoding, AddChild builds the matching inner node from
 * the context tag. The Add methods build the same shapes when composing, and the Get methods
 * filter by tag and unwrap the inner values.
 */
using System.Collections.Generic;
using System.Net;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;

internal class GeneralNameCollection:Asn1Collection<Asn1TaggedNode>,IAsn1Node
{
	/// <summary>
	/// The cases treat index as this offset plus the context tag number, so 0x10007 stands for tag
	/// 7.
	/// </summary>
	private const int ContextTagBase=0x10000;
	private const int DirectoryNameTag=4;
	private const int IPAddressTag=7;

	internal GeneralNameCollection():
		base(Asn1Type.Sequence)
	{
	}

	#region IAsn1Node Members

	IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
	{
		Asn1TaggedNode item;
		switch(index)
		{
			case ContextTagBase+1:
			case ContextTagBase+2:
			case ContextTagBase+6:
				// Tags 1, 2 and 6 are text names held as IA5String. Subtracting ContextTagBase
				// stores the plain tag, so 0x10002 becomes 2.
				item=new Asn1TaggedNode(new StringValue(),index-ContextTagBase,Asn1Type.IA5String);
				break;
			case ContextTagBase+DirectoryNameTag:
				item=new Asn1TaggedNode(new SubjectNameNode(),index-ContextTagBase,Asn1Type.Sequence);
				break;
			case ContextTagBase+IPAddressTag:
				item=new Asn1TaggedNode(new OctetStringValue(),index-ContextTagBase,Asn1Type.OctetString);
				break;
			default:
				// Any other tag, such as 0, 3, 5 or 8, gets no node and is not added to the list.
				return null;
		}
		((ICollection<Asn1TaggedNode>)InnerList).Add(item);
		return item;
	}

	#endregion

	public void AddTextName(string name,GeneralNameKind kind)
	{
		// The numeric value of kind is used directly as the tag, so GetTextNames only finds this
		// entry when asked for the same kind.
		Add(new Asn1TaggedNode(new StringValue(Asn1Type.IA5String,TextEncodings.AsciiEncoding.GetBytes(name)),(int)kind,Asn1Type.IA5String));
	}

	public void AddIPAddress(IPAddress address)
	{
		Add(new Asn1TaggedNode(new OctetStringValue(address.GetAddressBytes()),IPAddressTag,Asn1Type.OctetString));
	}

	public string[] GetTextNames(GeneralNameKind kind)
	{
		int tag=(int)kind;
		List<string> names=new List<string>();
		foreach(Asn1TaggedNode node in this)
		{
			if(node.Tag!=tag)
			{
				continue;
			}
			// The cast assumes that nodes with this tag hold a StringValue. That holds for tags 1,
			// 2 and 6 as built by AddChild and for entries built by AddTextName.
			names.Add(((StringValue)node.Inner).Text);
		}
		return names.ToArray();
	}

	public DistinguishedName[] GetDirectoryNames()
	{
		List<DistinguishedName> names=new List<DistinguishedName>();
		foreach(Asn1TaggedNode node in this)
		{
			if(node.Tag!=DirectoryNameTag)
			{
				continue;
			}
			names.Add(((SubjectNameNode)node.Inner).SubjectName);
		}
		return names.ToArray();
	}

	public IPAddress[] GetIPAddresses()
	{
		List<IPAddress> addresses=new List<IPAddress>();
		foreach(Asn1TaggedNode node in this)
		{
			if(node.Tag!=IPAddressTag)
			{
				continue;
			}
			byte[] bytes=((OctetStringValue)node.Inner).Content;
			// Only 4-byte and 16-byte values become IPAddress objects. Entries of any other length
			// are skipped without an error.
			if(bytes.Length==4 || bytes.Length==16)
			{
				addresses.Add(new IPAddress(bytes));
			}
		}
		return addresses.ToArray();
	}
}
