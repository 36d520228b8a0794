using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// CMS SignedData (RFC 5652, section 5.1): version, digest algorithms, the encapsulated
	/// content, the optional [0] certificates and [1] revocation lists, and the signer infos.
	/// </summary>
	public class SignedData : PkcsBase, IAsn1Node
	{
		private ICertificateFinder _certificateFinder;
		private bool _silent;

		private IntegerValue _version;
		private AlgorithmIdentifierSet _digestAlgorithms = new AlgorithmIdentifierSet();
		private EncapsulatedContent _content;
		private CertificateCollection _certificates;
		private CertificateRevocationListCollection _crls;
		private SignerInfoCollection _signerInfos;

		public SignedData()
		{
			_signerInfos = new SignerInfoCollection(this);
		}

		/// <summary>
		/// Gets or sets the finder used to look up the signers' certificates.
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
		/// Gets the type of the encapsulated content.
		/// </summary>
		internal ObjectIdentifier ContentTypeOid
		{
			get { return _content.ContentType.Oid; }
		}

		/// <summary>
		/// Gets the encapsulated content; detached content reads as empty.
		/// </summary>
		internal ContentInfo ContentInfo
		{
			get
			{
				OctetStringNode content = _content.GetContent();
				return new ContentInfo(ContentTypeOid, content ?? new OctetStringNode());
			}
		}

		/// <summary>
		/// Hashes the encapsulated content with the given digest algorithm; null when the
		/// algorithm is not supported.
		/// </summary>
		internal byte[] GetDigest(AlgorithmIdentifier digestAlgorithm)
		{
			HashingAlgorithmId algorithm = digestAlgorithm.GetHashAlgorithmId(false);
			if (!HashComputer2.IsSupported(algorithm))
				return null;
			return HashComputer2.ComputeHash(algorithm, ContentInfo.GetBytes());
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
					_digestAlgorithms = new AlgorithmIdentifierSet();
					return _digestAlgorithms;
				case 2:
					_content = new EncapsulatedContent();
					return _content;
				case 3:
					_signerInfos = new SignerInfoCollection(this);
					return _signerInfos;
				// [0] IMPLICIT certificates and [1] IMPLICIT revocation lists.
				case 65536:
					_certificates = new CertificateCollection();
					return new Asn1TaggedNode(_certificates, 0, Asn1Type.Set);
				case 65537:
					_crls = new CertificateRevocationListCollection();
					return new Asn1TaggedNode(_crls, 1, Asn1Type.Set);
				default:
					return null;
			}
		}

		void IAsn1Node.WriteContent(byte[] data, int offset, int size)
		{
		}

		/// <summary>
		/// Binds the decoded signers to this instance and looks up their certificate chains among
		/// the embedded certificates (then through the certificate finder).
		/// </summary>
		void IAsn1Node.Close2()
		{
			if (_version == null || _content == null)
				throw new CryptographicException();

			List<Certificate> certificates = new List<Certificate>();
			if (_certificates != null)
			{
				foreach (Certificate certificate in _certificates)
					certificates.Add(certificate);
			}

			using (CertificateStore store = new CertificateStore((IEnumerable<Certificate>)certificates))
			{
				foreach (SignerInfo signer in _signerInfos)
				{
					signer.SetSignedData(this);
					signer.LoadCertificateChain(store, _certificateFinder);
				}
			}
		}

		void IAsn1Node.Accept(DerWriter writer)
		{
			List<IAsn1Node> items = new List<IAsn1Node>();
			items.Add(_version ?? new IntegerValue(1));
			items.Add(_digestAlgorithms);
			items.Add(_content);
			if (_certificates != null)
				items.Add(new Asn1TaggedNode(_certificates, 0, Asn1Type.Set));
			if (_crls != null)
				items.Add(new Asn1TaggedNode(_crls, 1, Asn1Type.Set));
			items.Add(_signerInfos);
			writer.WriteSequenceItems(items.ToArray());
		}
	}
}
