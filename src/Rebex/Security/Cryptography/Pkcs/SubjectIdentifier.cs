/*
 * Identifies a signer or recipient in one of three ways, chosen by _type: issuer name plus serial
 * number, subject key identifier, or public key info. Each constructor fills the node that matches
 * the type it sets. ToAsn1Node, GetRecipientIdentifier and the public properties read that node
 * and give null for the others. All fields are NonSerialized. SaveTo and LoadFrom move the type
 * and the DER encoding of the active node through a SafeSerializer instead.
 */
using System;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Identifies certificate issuer and serial number.
	/// </summary>
	[Serializable]
	public class SubjectIdentifier:PkcsBase
	{
		[NonSerialized]
		private SubjectIdentifierType _type;
		[NonSerialized]
		private IssuerAndSerialNumber2 _isn;
		[NonSerialized]
		private OctetStringValue _keyId;
		[NonSerialized]
		private PublicKeyInfo2 _publicKey;

		/// <summary>
		/// Copies handed out by SerialNumber and SubjectKeyIdentifier, filled on first use. They
		/// are not serialized, so they start null again after deserialization.
		/// </summary>
		[NonSerialized]
		private byte[] __serialNumber;
		[NonSerialized]
		private byte[] __keyId;

		internal override void SaveTo(SafeSerializer s)
		{
			// Reads state from s: the type first, then the DER blob stored under the key for that
			// type, decoded into a fresh node. An unknown type leaves all three nodes null.
			_type=(SubjectIdentifierType)s.GetValue("Type",typeof(SubjectIdentifierType));
			switch(_type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber:
					_isn=new IssuerAndSerialNumber2();
					Asn1DecodingStream.Decode(_isn,(byte[])s.GetValue("IRN",typeof(byte[])));
					break;

				case SubjectIdentifierType.SubjectKeyIdentifier:
					_keyId=new OctetStringValue();
					Asn1DecodingStream.Decode(_keyId,(byte[])s.GetValue("KeyId",typeof(byte[])));
					break;
				case SubjectIdentifierType.PublicKey:
					_publicKey=new PublicKeyInfo2();
					Asn1DecodingStream.Decode(_publicKey,(byte[])s.GetValue("PublicKey",typeof(byte[])));
					break;
			}
		}

		internal override void LoadFrom(SafeSerializer s)
		{
			// Writes state to s as the type plus the DER encoding of the active node, under the
			// same keys that SaveTo reads.
			s.AddValue("Type",_type);
			switch(_type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber:
					s.AddValue("IRN",DerWriter.Encode(_isn));
					break;

				case SubjectIdentifierType.SubjectKeyIdentifier:
					s.AddValue("KeyId",DerWriter.Encode(_keyId));
					break;
				case SubjectIdentifierType.PublicKey:
					s.AddValue("PublicKey",DerWriter.Encode(_publicKey));
					break;
			}
		}

		internal SubjectIdentifier(Certificate cert):
			this(cert,SubjectIdentifierType.IssuerAndSerialNumber)
		{

		}

		internal SubjectIdentifier(Certificate cert,SubjectIdentifierType type)
		{
			switch(type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber:
					// Issuer and serial number come from the certificate, and the key-identifier
					// case wraps cert.GetKeyIdentifier().
					_isn=new IssuerAndSerialNumber2(cert.GetIssuer(),cert.GetSerialNumber());
					break;

				case SubjectIdentifierType.SubjectKeyIdentifier:
					_keyId=new OctetStringValue(cert.GetKeyIdentifier(),false);
					break;
				case SubjectIdentifierType.PublicKey:
					// A public-key identifier cannot be built from a certificate here.
					throw new NotSupportedException("The operation is not supported");

				default:
					throw new ArgumentException("invalid value","type");
			}

			_type=type;

		}


		/// <summary>
		/// Creates an empty node for the given type, ready to be filled by decoding.
		/// </summary>
		internal SubjectIdentifier(SubjectIdentifierType type)
		{
			_type=type;
			switch(_type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber:
					_isn=new IssuerAndSerialNumber2();
					break;
				case SubjectIdentifierType.SubjectKeyIdentifier:
					_keyId=new OctetStringValue();
					break;
				case SubjectIdentifierType.PublicKey:
					_publicKey=new PublicKeyInfo2();
					break;
				default:
					throw new ArgumentException("invalid value","Type");
			}
		}

		internal SubjectIdentifier(IssuerAndSerialNumber2 irn)
		{
			_isn=irn;
			_type=SubjectIdentifierType.IssuerAndSerialNumber;
		}

		internal SubjectIdentifier(OctetStringValue skid)
		{
			_keyId=skid;
			_type=SubjectIdentifierType.SubjectKeyIdentifier;
		}

		internal SubjectIdentifier(PublicKeyInfo2 pubkey)
		{
			_publicKey=pubkey;
			_type=SubjectIdentifierType.PublicKey;
		}


		internal IAsn1Node ToAsn1Node()
		{
			switch(_type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber:
					return _isn;
				case SubjectIdentifierType.SubjectKeyIdentifier:
					// The key identifier and public key are written as context-tagged
					// alternatives: tag 0 around an OCTET STRING and tag 1 around a SEQUENCE.
					// Issuer-and-serial is returned untagged.
					return  new Asn1TaggedNode(_keyId,0,Asn1Type.OctetString);
				case SubjectIdentifierType.PublicKey:
					return new Asn1TaggedNode(_publicKey,1,Asn1Type.Sequence);

			}
			// An unrecognised type gives null.
			return null;

		}

		internal SubjectIdentifierBuilder GetRecipientIdentifier()
		{
			switch(_type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber:
					// Only the first two types have a recipient form; PublicKey and any other type
					// give null.
					return new SubjectIdentifierBuilder(_isn);
				case SubjectIdentifierType.SubjectKeyIdentifier:
					return new SubjectIdentifierBuilder(_keyId);
				default:
					return null;
			}
		}

		/// <summary>
		/// Identifier type.
		/// </summary>
		public SubjectIdentifierType Type
		{
			get{return _type;}
		}

		/// <summary>
		/// Issuer distinguished name.
		/// </summary>
		public DistinguishedName Issuer
		{
			get
			{
				if(_isn==null)
				{
					return null;
				}
				return _isn.Issuer;
			}
		}

		/// <summary>
		/// Serial number.
		/// </summary>
		public byte[] SerialNumber
		{
			get
			{
				if(_isn==null)
				{
					return null;
				}
				if(__serialNumber==null)
				{
					// The value is cloned once and cached, so later calls return the same array.
					// Changes a caller makes to it show up in later calls but do not reach _isn.
					__serialNumber=(byte[])_isn.SerialNumber.Clone();
				}
				return __serialNumber;
			}
		}

		/// <summary>
		/// Subject key identifier
		/// </summary>
		public byte[] SubjectKeyIdentifier
		{
			get
			{
				if(_keyId==null)
				{
					return null;
				}
				if(__keyId==null)
				{
					// Cached the same way as SerialNumber: one clone shared by every later call,
					// separate from _keyId.
					__keyId=(byte[])_keyId.Content.Clone();
				}
				return __keyId;
			}
		}

		/// <summary>
		/// Algorithm identifier type of supplied public key
		/// </summary>
		public AlgorithmIdentifier PublicKeyAlgorithm
		{
			get
			{
				if(_publicKey==null)
				{
					return null;
				}
				return _publicKey.Algorithm;
			}
		}


		/// <summary>
		/// the public key
		/// </summary>
		public byte[] PublicKey
		{
			get
			{
				if(_publicKey==null)
				{
					return null;
				}
				return _publicKey.PublicKey;
			}
		}

		internal CertificateChain FindCertificateChain(CertificateStore store,ICertificateFinder finder)
		{
			CertificateChain chain=null;
			// A supplied finder is tried first. If it returns null or an empty chain,
			// BaseCertificateFinder.Instance is asked instead.
			if(finder!=null)
			{
				chain=finder.FindCertificateChain(this,store);
			}
			if(chain==null || chain.Count==0)
			{
				chain=BaseCertificateFinder.Instance.FindCertificateChain(this,store);
			}
			if(chain==null)
			{
				// signer's certificate not found
				return null;
			}
			// An empty chain from the default finder also counts as not found, so callers only
			// need to check for null.
			if(chain.Count==0)
			{
				// signer's certificate not found
				return null;
			}
			return chain;
		}
	}
}
