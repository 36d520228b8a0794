using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Reads a CMS ContentInfo (RFC 5652, section 3): SEQUENCE { contentType OBJECT IDENTIFIER,
	/// content [0] EXPLICIT ANY DEFINED BY contentType OPTIONAL }. When the content arrives, the
	/// type read before it is kept in afiv and the derived class supplies the node that takes the
	/// content; a null node skips it.
	/// </summary>
	internal abstract class ContentParserBase : IAsn1Node
	{
		/// <summary>
		/// Content types told apart by the parser; Other stands for every type not listed.
		/// </summary>
		internal enum CtType
		{
			Other,
			SignedData,
			EnvelopedData,
		}

		// Content type identifiers from RFC 5652, sections 5.1 and 6.1.
		private const string SignedDataOid = "1.2.840.113549.1.7.2";

		private const string EnvelopedDataOid = "1.2.840.113549.1.7.3";

		private readonly bool contentRequired;

		private Asn1Oid contentType;

		private IAsn1Node content;

		/// <summary>
		/// The type of the content, known once the content element starts.
		/// </summary>
		protected CtType? afiv;

		/// <summary>
		/// With contentRequired, a ContentInfo without content is rejected when it closes.
		/// </summary>
		protected ContentParserBase(bool contentRequired)
		{
			this.contentRequired = contentRequired;
		}

		protected abstract IAsn1Node CreateContent();

		private static CtType GetContentType(string oid)
		{
			switch (oid)
			{
				case SignedDataOid:
					return CtType.SignedData;
				case EnvelopedDataOid:
					return CtType.EnvelopedData;
				default:
					return CtType.Other;
			}
		}

		void IAsn1Node.WriteTag(Asn1Type tag, bool constructed, int index)
		{
			Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, tag, constructed);
		}

		IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					contentType = new Asn1Oid();
					return contentType;
				// 65536 is the index the decoder gives the context-tagged [0] element.
				case 65536:
					if (contentType == null)
						throw new CryptographicException(StringLookup.GetString(69278));

					afiv = GetContentType(contentType.Oid.Value);
					content = CreateContent();
					if (content == null)
						return null;

					return new TaggedNode(content, 0);
			}

			return null;
		}

		void IAsn1Node.WriteContent(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.Close2()
		{
			if (contentType == null)
				throw new CryptographicException(StringLookup.GetString(69278));

			if (contentRequired && content == null)
				throw new CryptographicException();
		}

		void IAsn1Node.Accept(DerWriter writer)
		{
			if (content == null)
			{
				writer.WriteSequenceItems(new IAsn1Node[] { contentType });
			}
			else
			{
				writer.WriteSequenceItems(new IAsn1Node[] { contentType, new TaggedNode(content, 0) });
			}
		}
	}
}
