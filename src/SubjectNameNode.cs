using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using System.Collections.Generic;

/// <summary>
/// Represents a distinguished name node.
/// </summary>
internal class SubjectNameNode : ContentNode
{
	/// <summary>
	/// DistinguishedName.
	/// </summary>
	private DistinguishedName _dn;

	/// <summary>
	/// Initializes an empty SubjectNameNode.
	/// </summary>
	public SubjectNameNode()
	{
	}

	/// <summary>
	/// Initializes a new SubjectNameNode instance from a distinguished name.
	/// </summary>
	public SubjectNameNode(DistinguishedName name)
		: base(name.CloneBytes())
	{
		_dn = name;
	}

	/// <summary>
	/// Gets the distinguished name.
	/// </summary>
	public DistinguishedName SubjectName
	{
		get
		{
			return _dn;
		}
	}

	/// <summary>
	/// Decodes the node.
	/// </summary>
	/// <remarks>
	/// Intended for internal use, not meant for end user.
	/// </remarks>
	public override void Close2()
	{
		base.Close2();

		// After decoding, the name is rebuilt from the raw element bytes, so SubjectName is only
		// set once Close2 has run.
		_dn = new DistinguishedName(Data);
	}
}

/// <summary>
/// Represents a sequence of attribute sets.
/// </summary>
internal class AttributeSequence : Asn1Collection<AttributeSet>, IAsn1Node
{
	internal AttributeSequence()
		: base(Asn1Type.Sequence)
	{
	}

	/// <summary>
	/// Creates a new node at given index (in sequence).
	/// </summary>
	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
	{
		// Each child element becomes a new set, and the index is ignored, so sets are kept in the
		// order they are read.
		AttributeSet value = new AttributeSet();
		((ICollection<AttributeSet>)InnerList).Add(value);
		return value;
	}
}

/// <summary>
/// Represents a set of attribute entries.
/// </summary>
internal class AttributeSet : Asn1Collection<AttributeEntry>, IAsn1Node
{
	internal AttributeSet()
		: base(Asn1Type.Set)
	{
	}

	/// <summary>
	/// Creates a new node at given index (in set).
	/// </summary>
	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
	{
		// Each child of a set is read as one entry in the order it arrives.
		AttributeEntry value = new AttributeEntry();
		((ICollection<AttributeEntry>)InnerList).Add(value);
		return value;
	}
}

internal class AttributeEntry : IAsn1Node
{
	private readonly Asn1Oid _oid;
	private readonly ContentNode _der;

	/// <summary>
	/// Constructs a new instance.
	/// </summary>
	public AttributeEntry()
	{
		this._oid = new Asn1Oid();
		this._der = new ContentNode();
	}

	/// <summary>
	/// Constructs a new instance from object identifier and ASN.1 node representing its value.
	/// </summary>
	public AttributeEntry(ObjectIdentifier oid, IAsn1Node value)
	{
		this._oid = new Asn1Oid(oid);
		// The value is encoded once when the entry is made, so later changes to value do not
		// affect this entry.
		this._der = new ContentNode(DerWriter.Encode(value));
	}

	public ObjectIdentifier Oid
	{
		get
		{
			return _oid.Oid;
		}
	}

	public byte[] Value
	{
		get
		{
			return _der.Data;
		}
	}

	// internals

	void IAsn1Node.WriteTag(Asn1Type tag, bool constructed, int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, tag, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool constructed, int index)
	{
		// Index 0 is the identifier and index 1 the value, kept as raw DER bytes; further elements
		// are ignored.
		switch (index)
		{
			case 0:
				return _oid;
			case 1:
				return _der;
		}

		return null;
	}

	void IAsn1Node.WriteContent(byte[] data, int offset, int count)
	{
	}

	void IAsn1Node.Close2()
	{
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		writer.WriteSequenceItems(new IAsn1Node[] { _oid, _der });
	}
}
