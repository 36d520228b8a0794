/*
 * Decodes and re-encodes one RecipientEncryptedKey, which is a recipient identifier followed by
 * the encrypted key octets. The identifier is either an untagged issuerAndSerialNumber or a [0]
 * RecipientKeyIdentifier. The untagged form is resolved straight into a SubjectIdentifier in
 * AddChild. The tagged form's SubjectIdentifier is built only in Close2, after its children are
 * read. Whether _recipientKeyId is set decides both how later untagged children are numbered and
 * which form Accept writes back.
 */
#region Using directives

using System.Collections;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

#endregion

/// <summary>
/// Represents the ASN <c>RecipientEncryptedKey ::= SEQUENCE {
/// rid KeyAgreeRecipientIdentifier,
/// encryptedKey EncryptedKey }</c> type.
/// </summary>
/// <exclude />
internal class RecipientEncryptedKey: Rebex.Security.Cryptography.Asn1.IAsn1Node {
	/// <summary>
	/// Filled in AddChild for the issuerAndSerialNumber form, or in Close2 for the key-identifier
	/// form; null before decoding.
	/// </summary>
	private SubjectIdentifier _recipientIdentifier = null;
	/// <summary>
	/// Non-null only when rid arrived as [0], which marks the key-identifier form.
	/// </summary>
	private RecipientKeyIdentifier _recipientKeyId = null;
	private OctetStringValue _encryptedKey;

	public SubjectIdentifier RecipientIdentifier
	{
		get
		{
			return _recipientIdentifier;
		}
	}

	/// <summary>
	/// Reads through _encryptedKey, which only AddChild assigns, so this needs a decoded instance.
	/// </summary>
	public byte[] EncryptedKeyBytes
	{
		get
		{
			return _encryptedKey.Content;
		}
	}

	#region IAsn1Node members
	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier)
	{
		Asn1DecodingStream.ValidateTagType (Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, expectedTag, isConstructed);
	}

	Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier) 
	{
		switch (identifier) {
			// An untagged child numbered 0 is the rid when no [0] came first. After a [0] rid, the
			// first untagged child is encryptedKey instead.
			case 0x0:
				if (null == _recipientKeyId)
				{
					// we have chosen "issuerAndSerialNumber":
					_recipientIdentifier = new SubjectIdentifier( SubjectIdentifierType.IssuerAndSerialNumber );
					return _recipientIdentifier.ToAsn1Node();
				}
				else
				{
					_encryptedKey = new OctetStringValue();
					return _encryptedKey;
				}

			case 0x1:
				// A second untagged child exists only in the issuerAndSerialNumber form; in the
				// key-identifier form it gets null.
				if (null == _recipientKeyId)
				{
					_encryptedKey = new OctetStringValue();
					return _encryptedKey;
				}
				else
				{
					return null;
				}
		
			case 0x00010000:
				// Must arrive before the untagged encryptedKey so that case 0x0 sees it set.
				_recipientKeyId = new RecipientKeyIdentifier();
				return new Asn1TaggedNode(_recipientKeyId, 0, Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence);
		
			default:
				return null;
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent (byte[] source, int offset, int length)
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2 ()
	{
		// Deferred to Close2 because the key identifier's content is complete only after its own
		// children are decoded.
		if (null != _recipientKeyId)
		{
			// we have chosen "subjectKeyIdentifier":
			_recipientIdentifier = _recipientKeyId.ToSubjectIdentifier();
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept (DerWriter writer)
	{
		// The form written matches the one decoded, chosen by whether _recipientKeyId is set.
		if (null == _recipientKeyId)
		{
			// write as issuerAndSerialNumber:
			writer.WriteSequenceItems (new IAsn1Node[] {
				_recipientIdentifier.ToAsn1Node(),
				_encryptedKey });
			return;
		}
		// write as subjectKeyIdentifier:
		writer.WriteSequenceItems (new IAsn1Node[] {
			new Asn1TaggedNode (_recipientKeyId, 0 /* [0] */, Asn1Type.Sequence),
			_encryptedKey });
	}

	#endregion IAsn1Node members

	public RecipientEncryptedKey()
	{
	}

	/// <summary>
	/// Represents the ASN <c>RecipientKeyIdentifier ::= SEQUENCE {
	/// subjectKeyIdentifier SubjectKeyIdentifier,
	/// date GeneralizedTime OPTIONAL,
	/// other OtherKeyAttribute OPTIONAL }</c> type.
	/// </summary>
	/// <exclude/>
	private class RecipientKeyIdentifier: Rebex.Security.Cryptography.Asn1.IAsn1Node {
		/// <summary>
		/// Preallocated and readonly, so case 0x0 hands the decoder the same instance that
		/// ToSubjectIdentifier later reads.
		/// </summary>
		private readonly OctetStringValue _subjectKeyIdentifier = new OctetStringValue();
		// GeneralizedTime
		private TimeValue _date = null;
		// other
		private ContentNode _other = null;

		public SubjectIdentifier ToSubjectIdentifier()
		{
			return new SubjectIdentifier(_subjectKeyIdentifier);
		}

		#region Asn1.IAsn1Node members
		void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier)
		{
			Asn1DecodingStream.ValidateTagType (Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, expectedTag, isConstructed);
		}

		Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier) 
		{
			switch (identifier) {
				case 0x0: {
					return _subjectKeyIdentifier;
				}
				case 0x1: {
					// Date and other are both optional, so the second child is told apart by its
					// tag: GeneralizedTime is the date and SEQUENCE is the other attribute.
					switch (expectedTag) {
						case Rebex.Security.Cryptography.Asn1.Asn1Type.GeneralizedTime: {
							_date = new TimeValue();
							return _date;
						}
						case Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence: {
							_other = new ContentNode();
							return _other;
						}
						default: // error
							return null;
					}
				}
				case 0x2: {
					// A third child is valid only as other following a date. For example, SKI,
					// date, other delivers other as 0x2, whereas SKI, other delivers it as 0x1.
					if (null == _date || expectedTag != Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence) {
						return null;
					}
					_other = new ContentNode();
					return _other;
				}
				default:
					return null;
			}
		}

		void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent (byte[] source, int offset, int length)
		{
		}

		void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2 ()
		{
		}

		/// <summary>
		/// Writes the fields in schema order, leaving out whichever optional ones were absent.
		/// </summary>
		void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept (DerWriter writer)
		{
			System.Collections.ArrayList subNodes = new System.Collections.ArrayList();
			subNodes.Add (_subjectKeyIdentifier);
	
			if (null != _date)
			{
				subNodes.Add (_date);
			}

			if (null != _other)
			{
				subNodes.Add (_other);
			}

			writer.WriteConstructed(
				Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence,
				subNodes
				);
		}

		#endregion Asn1.IAsn1Node members
	}
}
