using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// X.509 certificate. The DER bytes are parsed through <see cref="SignedCertificate"/>; the
	/// private key is either attached as a <see cref="PrivateKeyInfo"/> or found through the
	/// Windows key container linked to the certificate context.
	/// </summary>
	public class Certificate : IDisposable, Rebex.Security.Cryptography.Asn1.IAsn1Node
	{
		private const string KeyUsageOid = "2.5.29.15";
		private const string EnhancedKeyUsageOid = "2.5.29.37";

		private byte[] _rawData;
		private SignedCertificate _certificate;
		private bool _fromStore;
		private X509Certificate2 _windowsCertificate;
		private PrivateKeyInfo _privateKey;
		private CspParameters _keyContainer;
		private bool _keyContainerRead;

		/// <summary>
		/// Creates an empty certificate to be filled by the ASN.1 decoder.
		/// </summary>
		internal Certificate()
		{
			_certificate = new SignedCertificate();
		}

		/// <summary>
		/// Parses a DER-encoded certificate.
		/// </summary>
		public Certificate(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException();

			_rawData = (byte[])data.Clone();
			try
			{
				_certificate = new SignedCertificate(_rawData);
			}
			catch (CryptographicException ex)
			{
				// Callers tell a rejected certificate apart by this exception type.
				if (ex is CertificateException)
					throw;
				throw new CertificateException(ex.Message, ex);
			}
		}

		/// <summary>
		/// Wraps a Windows certificate context. The context is duplicated, so the caller keeps
		/// ownership of the handle it passed.
		/// </summary>
		public Certificate(IntPtr handle)
		{
			if (handle == IntPtr.Zero)
				throw new ArgumentNullException();

			_windowsCertificate = new X509Certificate2(handle);
			_rawData = _windowsCertificate.RawData;
			_fromStore = true;
			_certificate = new SignedCertificate(_rawData);
		}

		/// <summary>
		/// Creates a certificate from its DER bytes; the private key is attached only when
		/// <paramref name="attachKey"/> is set.
		/// </summary>
		internal static Certificate FromRawData(byte[] rawData, PrivateKeyInfo privateKey, bool attachKey)
		{
			Certificate certificate = new Certificate(rawData);
			certificate._fromStore = true;
			if (attachKey)
				certificate._privateKey = privateKey;
			return certificate;
		}

		/// <summary>
		/// Gets the certificate context handle (Windows only).
		/// </summary>
		public IntPtr Handle
		{
			get { return WindowsCertificate.Handle; }
		}

		/// <summary>
		/// Gets the platform certificate object for the same DER bytes.
		/// </summary>
		public X509Certificate2 WindowsCertificate
		{
			get
			{
				if (_windowsCertificate == null)
					_windowsCertificate = new X509Certificate2(_rawData);
				return _windowsCertificate;
			}
		}

		/// <summary>
		/// Gets the algorithm of the certificate's public key.
		/// </summary>
		public KeyAlgorithm KeyAlgorithm
		{
			get { return GetPublicKeyInfo().GetKeyAlgorithm(); }
		}

		/// <summary>
		/// Gets the certificate extensions.
		/// </summary>
		public CertificateExtensionCollection Extensions
		{
			get { return _certificate.Extensions; }
		}

		/// <summary>
		/// Gets a value indicating whether the certificate is linked to a key container.
		/// </summary>
		public bool HasKeyContainer
		{
			get { return GetKeyContainerName() != null; }
		}

		public DateTime GetEffectiveDate()
		{
			return _certificate.NotBefore;
		}

		public DateTime GetExpirationDate()
		{
			return _certificate.NotAfter;
		}

		public byte[] GetRawCertData()
		{
			return (byte[])_rawData.Clone();
		}

		public byte[] GetEncodedData()
		{
			return GetRawCertData();
		}

		/// <summary>
		/// SHA-1 hash of the DER bytes (the thumbprint).
		/// </summary>
		public byte[] GetHash()
		{
			using (SHA1 sha1 = SHA1.Create())
			{
				return sha1.ComputeHash(_rawData);
			}
		}

		public DistinguishedName GetSubject()
		{
			return _certificate.Subject;
		}

		public DistinguishedName GetIssuer()
		{
			return _certificate.Issuer;
		}

		public string GetSubjectName()
		{
			return _certificate.Subject.ToString();
		}

		public string GetIssuerName()
		{
			return _certificate.Issuer.ToString();
		}

		public string GetCommonName()
		{
			return _certificate.Subject.FindCommonName();
		}

		public byte[] GetSerialNumber()
		{
			return (byte[])_certificate.SerialNumber.Clone();
		}

		public PublicKeyInfo GetPublicKeyInfo()
		{
			return _certificate.PublicKeyInfo;
		}

		public AlgorithmIdentifier GetPublicKeyAlgorithm()
		{
			return _certificate.PublicKeyAlgorithm;
		}

		public int GetKeySize()
		{
			return GetPublicKeyInfo().GetKeySize();
		}

		public RSAParameters GetRSAParameters()
		{
			return GetPublicKeyInfo().GetRsaParameters();
		}

		/// <summary>
		/// Gets the hash algorithm of the certificate's own signature.
		/// </summary>
		internal SignatureHashAlgorithm GetSignatureHashAlgorithm()
		{
			return _certificate.SignatureAlgorithm.GetSignatureHashAlgorithm();
		}

		/// <summary>
		/// Gets the key usage flags; a certificate without the key usage extension may be used
		/// for anything, so all bits are set then.
		/// </summary>
		public KeyUses GetKeyUsage()
		{
			CertificateExtension extension = Extensions[KeyUsageOid];
			if (extension == null)
				return (KeyUses)0xffff;

			BitStringNode bits = new BitStringNode();
			Asn1DecodingStream.Decode(bits, extension.Value);
			byte[] content = bits.Content;
			int value = 0;
			if (content.Length > 0)
				value = content[0];
			if (content.Length > 1)
				value |= content[1] << 8;
			return (KeyUses)value;
		}

		/// <summary>
		/// Gets the enhanced key usage OIDs, or null when the extension is absent (any usage).
		/// </summary>
		public string[] GetEnhancedUsage()
		{
			CertificateExtension extension = Extensions[EnhancedKeyUsageOid];
			if (extension == null)
				return null;

			AttributeTypeCollection oids = new AttributeTypeCollection();
			Asn1DecodingStream.Decode(oids, extension.Value);
			string[] usages = new string[oids.Count];
			for (int i = 0; i < usages.Length; i++)
				usages[i] = oids[i].Value;
			return usages;
		}

		/// <summary>
		/// Gets the subject key identifier, or null when the extension is absent.
		/// </summary>
		public byte[] GetKeyIdentifier()
		{
			CertificateExtension extension = Extensions[CertificateExtension.SubjectKeyIdentifierOid];
			if (extension == null)
				return null;

			OctetStringValue value = new OctetStringValue();
			Asn1DecodingStream.Decode(value, extension.Value);
			return value.Content;
		}

		/// <summary>
		/// Gets a value indicating whether the subject name contains the given name.
		/// </summary>
		public bool MatchesName(string name)
		{
			return GetSubject().ContainsValue(name);
		}

		/// <summary>
		/// Gets a value indicating whether the certificate is within its validity period and its
		/// chain validates.
		/// </summary>
		public bool IsValid()
		{
			DateTime now = DateTime.UtcNow;
			if (now < _certificate.NotBefore.ToUniversalTime() || now > _certificate.NotAfter.ToUniversalTime())
				return false;

			CertificateChain chain = CertificateChain.BuildFrom(this);
			return chain.Validate(null, ValidationOptions.None).Valid;
		}

		internal string GetLogDescription()
		{
			return GetSubjectName();
		}

		/// <summary>
		/// Reads the key provider information linked to the certificate context (Windows only);
		/// the result is cached until <see cref="RefreshProperties"/>.
		/// </summary>
		private CspParameters GetKeyContainer()
		{
			if (!_keyContainerRead)
			{
				_keyContainer = Environment.OSVersion.Platform == PlatformID.Win32NT ? CertificateKeyBase.ReadCspParameters(this, false) : null;
				_keyContainerRead = true;
			}
			return _keyContainer;
		}

		public string GetKeyContainerName()
		{
			CspParameters parameters = GetKeyContainer();
			return parameters != null ? parameters.KeyContainerName : null;
		}

		/// <summary>
		/// Gets a fresh key container name for exporting the certificate with its key.
		/// </summary>
		internal string GetExportContainerName()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Drops cached properties of the certificate context, so they are read again.
		/// </summary>
		internal void RefreshProperties()
		{
			_keyContainer = null;
			_keyContainerRead = false;
		}

		public bool HasPrivateKey()
		{
			return _privateKey != null || GetKeyContainer() != null;
		}

		/// <summary>
		/// Gets a value indicating whether the private key is attached or can be opened from its
		/// key container (without user interaction when <paramref name="silent"/> is set).
		/// </summary>
		internal bool HasPrivateKey(bool silent)
		{
			if (_privateKey != null)
				return true;
			if (GetKeyContainer() == null)
				return false;
			using (DiffieHellmanHelper key = CertificateKeys.CreateKey(this, silent, false))
			{
				return key != null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the certificate was loaded from a certificate store.
		/// </summary>
		internal bool IsInStore()
		{
			return _fromStore;
		}

		/// <summary>
		/// Gets the attached private key, or exports the key of the linked key container.
		/// </summary>
		public PrivateKeyInfo GetPrivateKeyInfo()
		{
			if (_privateKey != null)
				return _privateKey;

			if (GetKeyContainer() == null)
				return null;

			using (DiffieHellmanHelper key = CertificateKeys.CreateKey(this, true, true))
			{
				return key.ExportPrivateKeyInfo();
			}
		}

		private DiffieHellmanHelper OpenPrivateKey(bool silent)
		{
			if (_privateKey != null)
			{
				DiffieHellmanHelper key = new DiffieHellmanHelper();
				key.ImportPrivateKeyInfo(_privateKey);
				return key;
			}

			return CertificateKeys.CreateKey(this, silent, true);
		}

		private DiffieHellmanHelper OpenPublicKey()
		{
			return CertificateKeys.CreateCertificateKey(this);
		}

		public byte[] SignHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm, bool silent)
		{
			using (DiffieHellmanHelper key = OpenPrivateKey(silent))
			{
				return key.SignHash(hash, hashAlgorithm);
			}
		}

		internal byte[] SignHash(byte[] hash, SignatureParameters parameters)
		{
			using (DiffieHellmanHelper key = OpenPrivateKey(parameters != null && parameters.Silent))
			{
				return key.SignWithParameters(hash, parameters);
			}
		}

		public byte[] SignData(byte[] data, SignatureParameters parameters)
		{
			using (DiffieHellmanHelper key = OpenPrivateKey(parameters != null && parameters.Silent))
			{
				return key.SignData(data, parameters);
			}
		}

		public bool VerifyHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm, byte[] signature)
		{
			using (DiffieHellmanHelper key = OpenPublicKey())
			{
				return key.VerifyHash(hash, hashAlgorithm, signature);
			}
		}

		internal bool VerifyHash(byte[] hash, byte[] signature, SignatureParameters parameters)
		{
			using (DiffieHellmanHelper key = OpenPublicKey())
			{
				return key.VerifyWithParameters(hash, signature, parameters);
			}
		}

		public bool VerifyData(byte[] data, byte[] signature, SignatureParameters parameters)
		{
			using (DiffieHellmanHelper key = OpenPublicKey())
			{
				return key.VerifyData(data, signature, parameters);
			}
		}

		public byte[] Decrypt(byte[] data, bool silent)
		{
			using (DiffieHellmanHelper key = OpenPrivateKey(silent))
			{
				return key.Decrypt(data);
			}
		}

		internal byte[] RsaEncryptBlock(byte[] data, EncryptionParameters parameters)
		{
			using (DiffieHellmanHelper key = OpenPublicKey())
			{
				return key.EncryptWith(data, parameters);
			}
		}

		internal byte[] RsaDecryptBlock(byte[] data, EncryptionParameters parameters)
		{
			using (DiffieHellmanHelper key = OpenPrivateKey(parameters != null && parameters.Silent))
			{
				return key.DecryptWith(data, parameters);
			}
		}

		/// <summary>
		/// Verifies that this certificate was signed by the given issuer's key.
		/// </summary>
		internal bool IsSignedBy(Certificate issuer)
		{
			return _certificate.VerifySignature(issuer);
		}

		public void Dispose()
		{
			if (_windowsCertificate != null)
			{
				_windowsCertificate.Reset();
				_windowsCertificate = null;
			}
		}

		void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int tag)
		{
			((Rebex.Security.Cryptography.Asn1.IAsn1Node)_certificate).WriteTag(type, constructed, tag);
		}

		Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int tag)
		{
			return ((Rebex.Security.Cryptography.Asn1.IAsn1Node)_certificate).AddChild(type, constructed, tag);
		}

		void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] data, int offset, int size)
		{
			((Rebex.Security.Cryptography.Asn1.IAsn1Node)_certificate).WriteContent(data, offset, size);
		}

		/// <summary>
		/// The DER bytes of a decoded certificate are its three parts written again; the
		/// to-be-signed part is kept as received, so they equal the bytes that were decoded.
		/// </summary>
		void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2()
		{
			((Rebex.Security.Cryptography.Asn1.IAsn1Node)_certificate).Close2();
			_rawData = DerWriter.Encode(_certificate);
		}

		void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer)
		{
			((Rebex.Security.Cryptography.Asn1.IAsn1Node)_certificate).Accept(writer);
		}
	}
}
