/*
 * Holds one of two alternative forms of a name. WriteTag chooses the form from the tag it receives
 * and stores the new node in _current. AddChild, WriteContent and Close2 forward to _current, so
 * WriteTag must be called first. Setting Value replaces either form with a single URI full name.
 * Accept writes whichever form is set, and the full name takes precedence.
 */
using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

internal class NameValue : IAsn1Node
{
	private GeneralNameCollection _fullName;
	private ContentNode _relativeName;
	private IAsn1Node _current;

	public string Value
	{
		get
		{
			if (_fullName == null)
				return null;

			// Only URI entries count, and the first one is returned.
			string[] names = _fullName.GetTextNames(GeneralNameKind.Uri);
			if (names.Length == 0)
				return null;

			return names[0];
		}
		set
		{
			_relativeName = null;
			_fullName = new GeneralNameCollection();
			_fullName.AddTextName(value, GeneralNameKind.Uri);
		}
	}

	internal DistinguishedName Dn
	{
		get
		{
			if (_fullName == null)
				return null;

			DistinguishedName[] names = _fullName.GetDirectoryNames();
			if (names.Length == 0)
				return null;

			return names[0];
		}
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Any, type, constructed);

		switch (tag)
		{
			case 65536:
				_current = _fullName = new GeneralNameCollection();
				// The inner node is given Sequence or Set here, not the type that was received.
				type = Asn1Type.Sequence;
				break;
			case 65537:
				_current = _relativeName = new ContentNode();
				type = Asn1Type.Set;
				break;
			default:
				throw new Exception();
		}

		_current.WriteTag(type, constructed, tag);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
	{
		return _current.AddChild(type, constructed, tag);
	}

	void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
	{
		_current.WriteContent(buffer, offset, count);
	}

	void IAsn1Node.Close2()
	{
		_current.Close2();
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		if (_fullName != null)
		{
			writer.WriteExplicit(0, _fullName);
			return;
		}
		writer.WriteExplicit(1, _relativeName);
	}
}
