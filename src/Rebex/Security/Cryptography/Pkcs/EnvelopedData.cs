using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// CMS EnvelopedData (RFC 5652, section 6.1): version, the optional [0] originator info, the
	/// recipient infos, the encrypted content info and the optional [1] unprotected attributes.
	/// </summary>
	public class EnvelopedData : PkcsBase, IAsn1Node
	{
		private ICertificateFinder _certificateFinder;
		private bool _silent;

		private IntegerValue _version;
		private ContentNode _originatorInfo;
		private RecipientInfoCollection _recipientInfos;
		private DigestedContent _encryptedContent;
		private ContentNode _unprotectedAttributes;
		private byte[] _contentEncryptionKey;

		public EnvelopedData()
		{
			_recipientInfos = new RecipientInfoCollection(this);
		}

		/// <summary>
		/// Gets or sets the finder used to look up the recipients' certificates.
		/// </summary>
		public ICertificateFinder CertificateFinder
		{
			get { return _certificateFinder; }
			set { _certificateFinder = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether key operations must not ask the user.
		/// </summary>
		public bool Silent
		{
			get { return _silent; }
			set { _silent = value; }
		}

		/// <summary>
		/// Nothing reads the ContentInfo parser back, so it is not kept.
		/// </summary>
		internal void SetParser(ContentParserBase parser)
		{
		}

		/// <summary>
		/// Gets the content-encryption key; null while it is not known (a decoded envelope that
		/// has not been decrypted).
		/// </summary>
		internal byte[] GetContentEncryptionKey()
		{
			return _contentEncryptionKey;
		}

		internal override void SaveTo(SafeSerializer serializer)
		{
			// As in the other PKCS classes, SaveTo restores the object from its DER encoding.
			byte[] der = (byte[])serializer.GetValue(StringLookup.GetString(8531), typeof(byte[]));
			Asn1DecodingStream.Decode(this, der);
		}

		internal override void LoadFrom(SafeSerializer serializer)
		{
			serializer.AddValue(StringLookup.GetString(8531), DerWriter.Encode(this));
		}

		void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
		{
			Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
		{
			switch (tag)
			{
				case 0:
					_version = new IntegerValue();
					return _version;
				case 1:
					_recipientInfos = new RecipientInfoCollection(this);
					return _recipientInfos;
				case 2:
					_encryptedContent = new DigestedContent();
					return _encryptedContent;
				// [0] originator info and [1] unprotected attributes are kept as they were read.
				case 65536:
					_originatorInfo = new ContentNode();
					return _originatorInfo;
				case 65537:
					_unprotectedAttributes = new ContentNode();
					return _unprotectedAttributes;
				default:
					return null;
			}
		}

		void IAsn1Node.WriteContent(byte[] data, int offset, int size)
		{
		}

		/// <summary>
		/// Binds the decoded recipients to this instance and looks up their certificates through
		/// the certificate finder.
		/// </summary>
		void IAsn1Node.Close2()
		{
			if (_version == null || _encryptedContent == null)
				throw new CryptographicException();

			foreach (RecipientInfo recipient in _recipientInfos)
			{
				recipient.SetEnvelope(this);
				recipient.FindCertificates(null, _certificateFinder);
			}
		}

		void IAsn1Node.Accept(DerWriter writer)
		{
			List<IAsn1Node> items = new List<IAsn1Node>();
			items.Add(_version ?? new IntegerValue(0));
			if (_originatorInfo != null)
				items.Add(_originatorInfo);
			items.Add(_recipientInfos);
			items.Add(_encryptedContent);
			if (_unprotectedAttributes != null)
				items.Add(_unprotectedAttributes);
			writer.WriteSequenceItems(items.ToArray());
		}
	}
}
