/*
 * Holds an X.509 revocation list either created by the signing constructor or filled by the ASN.1
 * decoder through the IAsn1Node callbacks. When signing, the to-be-signed list is encoded once,
 * signed, and its bytes are stored. When decoding, the outer sequence keeps the to-be-signed part
 * as an undecoded content node, and DecodeContent must be called afterwards to parse it into
 * TbsCertList. Accept writes the stored to-be-signed node rather than re-encoding the parsed list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// X.509 certificate revocation list (RFC 5280): the to-be-signed list, the signature
	/// algorithm and the signature bit string.
	/// </summary>
	public class CertificateRevocationList : IAsn1Node
	{
		/// <summary>
		/// _tbsData is the to-be-signed list in encoded form, and _tbsCertList is its parsed form,
		/// set by the signing constructor or by DecodeContent.
		/// </summary>
		private ContentNode _tbsData;
		private AlgorithmIdentifier _signatureAlgorithm;
		private BitStringNode _signatureValue;
		private TbsCertList _tbsCertList;

		internal CertificateRevocationList()
		{
		}

		/// <summary>
		/// Creates a version 2 list issued and signed by <paramref name="issuer"/>.
		/// </summary>
		internal CertificateRevocationList(CmsSigner signer, Certificate issuer, DateTime thisUpdate, DateTime nextUpdate, IEnumerable revokedCertificates)
		{
			_signatureAlgorithm = signer.SignatureAlgorithm;
			_tbsCertList = new TbsCertList(_signatureAlgorithm, issuer.GetSubject(), thisUpdate, nextUpdate);
			foreach (RevokedCertificate revoked in revokedCertificates)
				_tbsCertList.RevokedCertificates.Add(revoked);

			// The same encoded bytes are both signed and stored in _tbsData, so what Accept writes
			// is what the signature covers.
			byte[] tbsData = DerWriter.Encode(_tbsCertList);
			_tbsData = new ContentNode(tbsData);
			_signatureValue = new BitStringNode(signer.Sign(tbsData), 0);
		}

		/// <summary>
		/// Decodes the to-be-signed list once the whole list has been read.
		/// </summary>
		internal void DecodeContent()
		{
			// Decoding into a local first means a decoding error leaves _tbsCertList as it was.
			TbsCertList tbsCertList = new TbsCertList();
			Asn1DecodingStream.Decode(tbsCertList, _tbsData.Data);
			_tbsCertList = tbsCertList;
		}

		void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
		{
			Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
		{
			// Here tag is the child's position in the sequence. Anything after the signature gets
			// a null node and is skipped.
			switch (tag)
			{
				case 0:
					_tbsData = new ContentNode();
					return _tbsData;
				case 1:
					_signatureAlgorithm = new AlgorithmIdentifier();
					return _signatureAlgorithm;
				case 2:
					_signatureValue = new BitStringNode();
					return _signatureValue;
				default:
					return null;
			}
		}

		void IAsn1Node.WriteContent(byte[] data, int offset, int size)
		{
		}

		void IAsn1Node.Close2()
		{
			// Runs when the sequence ends, and rejects a list that lacks any of its three parts.
			if (_tbsData == null || _signatureAlgorithm == null || _signatureValue == null)
				throw new CryptographicException();
		}

		void IAsn1Node.Accept(DerWriter writer)
		{
			writer.WriteSequenceItems(new IAsn1Node[] { _tbsData, _signatureAlgorithm, _signatureValue });
		}

		/// <summary>
		/// TBSCertList: version (v2), signature, issuer, thisUpdate, nextUpdate, the revoked
		/// certificates and the [0] extensions. Children are told apart by type, since the
		/// optional fields shift the positions.
		/// </summary>
		private class TbsCertList : IAsn1Node
		{
			private IntegerValue _version;
			private AlgorithmIdentifier _signature;
			private SubjectNameNode _issuer;
			private TimeValue _thisUpdate;
			private TimeValue _nextUpdate;
			private readonly RevokedList _revoked = new RevokedList();
			private readonly CertificateExtensionCollection _extensions = new CertificateExtensionCollection();

			public TbsCertList()
			{
			}

			public TbsCertList(AlgorithmIdentifier signature, DistinguishedName issuer, DateTime thisUpdate, DateTime nextUpdate)
			{
				// Value 1 encodes version 2 lists.
				_version = new IntegerValue(1);
				_signature = signature;
				_issuer = new SubjectNameNode(issuer);
				_thisUpdate = new TimeValue(thisUpdate);
				_nextUpdate = new TimeValue(nextUpdate);
			}

			public List<RevokedCertificate> RevokedCertificates
			{
				get { return _revoked.Items; }
			}

			void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
			{
				Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
			}

			IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
			{
				// 65536 is the decoder's index for the context-tagged [0] element, which holds the
				// extensions.
				if (tag == 65536)
					return new TaggedNode(_extensions, 0);

				switch (type)
				{
					case Asn1Type.Integer:
						_version = new IntegerValue();
						return _version;
					case Asn1Type.UtcTime:
					case Asn1Type.GeneralizedTime:
						// The first time value is thisUpdate and the second is nextUpdate. A third
						// would replace nextUpdate.
						if (_thisUpdate == null)
						{
							_thisUpdate = new TimeValue();
							return _thisUpdate;
						}
						_nextUpdate = new TimeValue();
						return _nextUpdate;
					// The first sequence is the signature algorithm and the second is the issuer
					// name. Any later sequence is handed the one _revoked node, so its entries
					// accumulate.
					case Asn1Type.Sequence:
						if (_signature == null)
						{
							_signature = new AlgorithmIdentifier();
							return _signature;
						}
						if (_issuer == null)
						{
							_issuer = new SubjectNameNode();
							return _issuer;
						}
						return _revoked;
					default:
						return null;
				}
			}

			void IAsn1Node.WriteContent(byte[] data, int offset, int size)
			{
			}

			void IAsn1Node.Close2()
			{
				// Version and nextUpdate are optional, so only these three are required.
				if (_signature == null || _issuer == null || _thisUpdate == null)
					throw new CryptographicException();
			}

			void IAsn1Node.Accept(DerWriter writer)
			{
				// Items are written in TBSCertList order. Optional fields that are absent are left
				// out, and an empty revoked list is omitted rather than written as an empty
				// sequence.
				ArrayList items = new ArrayList();
				if (_version != null)
					items.Add(_version);
				items.Add(_signature);
				items.Add(_issuer);
				items.Add(_thisUpdate);
				if (_nextUpdate != null)
					items.Add(_nextUpdate);
				if (_revoked.Items.Count > 0)
					items.Add(_revoked);
				if (_extensions.Count > 0)
					items.Add(new TaggedNode(_extensions, 0));
				writer.WriteConstructed(Asn1Type.Sequence, items);
			}
		}

		/// <summary>
		/// SEQUENCE OF revoked certificate entries.
		/// </summary>
		private class RevokedList : IAsn1Node
		{
			public readonly List<RevokedCertificate> Items = new List<RevokedCertificate>();

			void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
			{
				Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
			}

			IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
			{
				// Every child becomes a new entry, whatever its type.
				RevokedCertificate item = new RevokedCertificate();
				Items.Add(item);
				return item;
			}

			void IAsn1Node.WriteContent(byte[] data, int offset, int size)
			{
			}

			void IAsn1Node.Close2()
			{
			}

			void IAsn1Node.Accept(DerWriter writer)
			{
				writer.WriteConstructed(Asn1Type.Sequence, new ArrayList(Items));
			}
		}
	}
}
