using System;
using System.Collections;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Base of the ASN.1 SEQUENCE OF and SET OF nodes: holds the items in a list and writes them as
/// one constructed element of the collection's type. Decoding adds children straight to the list;
/// once SetReadOnly has been called, changes through the collection's methods throw.
/// </summary>
public abstract class Asn1CollectionBase : IAsn1Node
{
	private readonly Asn1Type type;

	private readonly IList list;

	private bool readOnly;

	internal Asn1CollectionBase(Asn1Type type, IList list)
	{
		this.type = type;
		this.list = list;
	}

	/// <summary>
	/// The list that holds the items.
	/// </summary>
	protected IList InnerList
	{
		get { return list; }
	}

	public int Count
	{
		get { return list.Count; }
	}

	public void CopyTo(Array array, int index)
	{
		list.CopyTo(array, index);
	}

	/// <summary>
	/// Called by the constructors that make a collection with no owner. The base constructor has
	/// already created the list, so there is nothing further to set up.
	/// </summary>
	internal void Initialize()
	{
	}

	internal void SetReadOnly()
	{
		readOnly = true;
	}

	internal void CheckWritable()
	{
		if (readOnly)
		{
			throw new NotSupportedException();
		}
	}

	void IAsn1Node.WriteTag(Asn1Type tag, bool constructed, int index)
	{
		Asn1DecodingStream.ValidateTagType(type, tag, constructed);
	}

	/// <summary>
	/// Each collection creates its own items, so it implements AddChild itself.
	/// </summary>
	IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool constructed, int index)
	{
		throw new NotSupportedException();
	}

	void IAsn1Node.WriteContent(byte[] data, int offset, int count)
	{
	}

	void IAsn1Node.Close2()
	{
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		writer.EnterDepth();
		writer.WriteConstructed(type, list);
		writer.ExitDepth();
	}
}
