using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Xunit;

// Hidden texts stop the project before it signs anything: the key-algorithm and signature-algorithm
// names and identifiers (key lookup, CmsSigner, AlgorithmIdentifier) and the encoding name and
// formats TimeValue reads and writes times with are StringLookup texts. The certificates here are
// built from the project's own TbsCertificate, names, key info and algorithm identifier, with the
// algorithms named by dotted identifier, the validity taken from DER and the signature made by the
// platform RSA.
public class CertificatesTests
{
	private const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
	private const string Sha256WithRsaOid = "1.2.840.113549.1.1.11";

	// SEQUENCE { UTCTime 200101000000Z, UTCTime 400101000000Z }
	private static readonly byte[] Validity2020To2040 = Concat(new byte[] { 0x30, 0x1E, 0x17, 0x0D },
		System.Text.Encoding.ASCII.GetBytes("200101000000Z"), new byte[] { 0x17, 0x0D }, System.Text.Encoding.ASCII.GetBytes("400101000000Z"));

	private static byte[] Concat(params byte[][] parts)
	{
		int length = 0;
		foreach (byte[] part in parts)
			length += part.Length;
		byte[] result = new byte[length];
		int offset = 0;
		foreach (byte[] part in parts)
		{
			Buffer.BlockCopy(part, 0, result, offset, part.Length);
			offset += part.Length;
		}
		return result;
	}

	private static byte[] Sequence(byte[] content)
	{
		if (content.Length < 0x80)
			return Concat(new byte[] { 0x30, (byte)content.Length }, content);
		return Concat(new byte[] { 0x30, 0x82, (byte)(content.Length >> 8), (byte)content.Length }, content);
	}

	private static AlgorithmIdentifier Sha256WithRsa()
	{
		return new AlgorithmIdentifier(new ObjectIdentifier(Sha256WithRsaOid), new byte[] { 5, 0 });
	}

	private static PublicKeyInfo PublicKeyOf(RSA key)
	{
		return new PublicKeyInfo(new AlgorithmIdentifier(new ObjectIdentifier(RsaEncryptionOid), new byte[] { 5, 0 }),
			DerWriter.Encode(new RsaKeyParams(key.ExportParameters(false))));
	}

	private static byte[] Signed(byte[] tbs, RSA key)
	{
		byte[] signatureValue = key.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		return Sequence(Concat(tbs, DerWriter.Encode(Sha256WithRsa()), DerWriter.Encode(new BitStringNode(signatureValue, 0))));
	}

	private static byte[] Issue(RSA issuerKey, string issuer, RSA subjectKey, string subject, byte[] serial, params CertificateExtension[] extensions)
	{
		CertificateValidity validity = new CertificateValidity();
		Asn1DecodingStream.Decode(validity, Validity2020To2040);

		TbsCertificate tbsCertificate = new TbsCertificate(new DistinguishedName(issuer), serial, new DistinguishedName(subject), PublicKeyOf(subjectKey), Sha256WithRsa(), validity);
		foreach (CertificateExtension extension in extensions)
			tbsCertificate.Extensions.Add(extension);
		return Signed(DerWriter.Encode(tbsCertificate), issuerKey);
	}

	[Fact]
	public void Certificate_LoadsFromDer_SubjectIssuerSerialAndKey()
	{
		using (RSA rootKey = new RSACryptoServiceProvider(1024))
		using (RSA leafKey = new RSACryptoServiceProvider(1024))
		{
			byte[] der = Issue(rootKey, "CN=Test Root, O=Example", leafKey, "CN=leaf.example.com", new byte[] { 0x01, 0x02, 0x03 });

			// The platform accepts the project's encoding as an X.509 v3 certificate.
			X509Certificate2 platform = new X509Certificate2(der);
			Assert.Equal(3, platform.Version);
			Assert.Equal("010203", platform.SerialNumber);
			Assert.Equal(new DateTime(2040, 1, 1, 0, 0, 0, DateTimeKind.Utc), platform.NotAfter.ToUniversalTime());

			Certificate cert = new Certificate(der);
			Assert.Equal(new DistinguishedName("CN=leaf.example.com"), cert.GetSubject());
			Assert.Equal(new DistinguishedName("CN=Test Root, O=Example"), cert.GetIssuer());
			Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, cert.GetSerialNumber());
			Assert.Equal(der, cert.GetRawCertData());
			Assert.Equal(RsaEncryptionOid, cert.GetPublicKeyAlgorithm().Oid.Value);

			RsaKeyParams rsa = new RsaKeyParams();
			Asn1DecodingStream.Decode(rsa, cert.GetPublicKeyInfo().GetKeyBytes());
			Assert.Equal(leafKey.ExportParameters(false).Modulus, rsa.GetParameters().Modulus);
			Assert.Equal(leafKey.ExportParameters(false).Exponent, rsa.GetParameters().Exponent);

			// Without the extensions the key may be used for anything and there is no identifier.
			Assert.Equal((KeyUses)0xffff, cert.GetKeyUsage());
			Assert.Null(cert.GetEnhancedUsage());
			Assert.Null(cert.GetKeyIdentifier());
		}
	}

	[Fact]
	public void Certificate_RejectsDamagedDer()
	{
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			byte[] der = Issue(key, "CN=Test Root", key, "CN=Test Root", new byte[] { 7 });
			Array.Resize(ref der, der.Length - 10);

			Assert.Throws<CertificateException>(() => new Certificate(der));
		}
	}

	[Fact]
	public void Certificate_ReadsKeyUsageEnhancedUsageAndKeyIdentifier()
	{
		const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";
		AttributeTypeCollection purposes = new AttributeTypeCollection();
		purposes.Add(new Asn1Oid(ServerAuthOid));
		byte[] keyId = { 0xA1, 0xB2, 0xC3, 0xD4 };
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			// digitalSignature (bit 0), keyCertSign (bit 5) and decipherOnly (bit 8, second byte).
			byte[] der = Issue(key, "CN=Test Root", key, "CN=Test Root", new byte[] { 9 },
				new CertificateExtension("2.5.29.15", true, DerWriter.Encode(new BitStringNode(new byte[] { 0x84, 0x80 }, 7))),
				new CertificateExtension("2.5.29.37", false, DerWriter.Encode(purposes)),
				new CertificateExtension("2.5.29.14", false, DerWriter.Encode(new OctetStringValue(keyId))));

			Certificate cert = new Certificate(der);
			Assert.Equal(KeyUses.DigitalSignature | KeyUses.KeyCertSign | KeyUses.DecipherOnly, cert.GetKeyUsage());
			Assert.Equal(new[] { ServerAuthOid }, cert.GetEnhancedUsage());
			Assert.Equal(keyId, cert.GetKeyIdentifier());
		}
	}

	// BER may split a BIT STRING into segments, each with its own unused-bits octet:
	// 23 { 03 { 00 AA }, 03 { 04 B0 } }.
	[Fact]
	public void BitString_InSegments_DecodesToTheJoinedBits()
	{
		BitStringNode bits = new BitStringNode();
		Asn1DecodingStream.Decode(bits, new byte[] { 0x23, 0x08, 0x03, 0x02, 0x00, 0xAA, 0x03, 0x02, 0x04, 0xB0 });

		Assert.Equal(new byte[] { 0xAA, 0xB0 }, bits.Content);
		Assert.Equal(4, bits.UnusedBits);
	}

	// Network and pipe streams may return fewer bytes per Read than they hold.
	private class ShortReadStream : System.IO.MemoryStream
	{
		public ShortReadStream(byte[] data) : base(data) { }

		public override int Read(byte[] buffer, int offset, int count)
		{
			return base.Read(buffer, offset, Math.Min(count, 100));
		}
	}

	[Fact]
	public void PublicKeyInfo_ReadFrom_StreamGivingShortReads_LoadsWholeKey()
	{
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			PublicKeyInfo loaded = new PublicKeyInfo();
			loaded.ReadFrom(new ShortReadStream(DerWriter.Encode(PublicKeyOf(key))));

			Assert.Equal(PublicKeyOf(key).GetKeyBytes(), loaded.GetKeyBytes());
		}
	}

	// CertificateRequest2.Sign and Verify stop at the hidden key and signature algorithm names; the
	// request body is made with CertificationRequestInfo and signed by the platform RSA.
	[Fact]
	public void CertificateRequest_LoadsFromDer_SubjectAndKey()
	{
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			CertificationRequestInfo info = new CertificationRequestInfo();
			info.SubjectName = new DistinguishedName("CN=host.example.com, O=Example");
			info.SubjectPublicKey = PublicKeyOf(key);
			byte[] der = Signed(DerWriter.Encode(info), key);

			CertificateRequest2 request = new CertificateRequest2(der);

			Assert.Equal(new DistinguishedName("CN=host.example.com, O=Example"), request.Subject);
			Assert.Equal(PublicKeyOf(key).GetKeyBytes(), request.PublicKey.GetKeyBytes());
			Assert.Equal(RsaEncryptionOid, request.PublicKey.KeyAlgorithm.Oid.Value);
			Assert.Equal(0, request.Extensions.Count);
			Assert.Equal(der, request.GetEncoded());
		}
	}

	// RFC 2986: version INTEGER { v1(0) }, subject, key, [0] attributes.
	[Fact]
	public void CertificateRequest_Body_IsVersion1()
	{
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			CertificationRequestInfo info = new CertificationRequestInfo();
			info.SubjectName = new DistinguishedName("CN=host");
			info.SubjectPublicKey = PublicKeyOf(key);

			byte[] content = Concat(new byte[] { 0x02, 0x01, 0x00 }, new DistinguishedName("CN=host").CloneBytes(), DerWriter.Encode(PublicKeyOf(key)), new byte[] { 0xA0, 0x00 });
			Assert.Equal(Concat(new byte[] { 0x30, 0x81, (byte)content.Length }, content), DerWriter.Encode(info));
		}
	}

	[Fact]
	public void CertificateRequest_WithoutPublicKey_IsRejected()
	{
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			// version and subject only
			byte[] body = Sequence(Concat(DerWriter.Encode(new IntegerValue(0)), new DistinguishedName("CN=host").CloneBytes()));

			Assert.Throws<CryptographicException>(() => new CertificateRequest2(Signed(body, key)));
		}
	}

	[Fact]
	public void RecipientInfoCollection_ReplacedItem_IsBoundToTheEnvelope()
	{
		EnvelopedData envelope = new EnvelopedData();
		RecipientInfoCollection recipients = new RecipientInfoCollection(envelope);
		recipients.Add(new KeyAgreeRecipientInfo());
		KeyAgreeRecipientInfo replacement = new KeyAgreeRecipientInfo();

		recipients.ReplaceItem(0, replacement);

		Assert.Same(envelope, replacement.Envelope);
		Assert.True(recipients.RemoveItem(replacement));
		Assert.Equal(0, recipients.Count);
	}

	// The current user's location is CertificateChainEngine value 0, the default of the name-only
	// constructors. Here the store name then maps to a hidden text, so opening it fails later.
	[Fact]
	public void CertificateStore_CurrentUserLocation_IsAccepted()
	{
		Exception error = Record.Exception(() => new CertificateStore(StoreName.My).Dispose());
		Assert.False(error is ArgumentException, error?.ToString());
	}

	[Fact]
	public void CertificateStore_FindByIssuer_FindsTheCertificatesThatIssuerSigned()
	{
		using (RSA key = new RSACryptoServiceProvider(1024))
		{
			Certificate cert = new Certificate(Issue(key, "CN=Test Root", key, "CN=leaf.example.com", new byte[] { 0x05 }));
			using (CertificateStore store = new CertificateStore((System.Collections.ICollection)new[] { cert }))
			{
				Assert.Single(store.FindByIssuer(cert.GetIssuer(), new byte[] { 0x05 }, CertificateFindOptions.None));
				Assert.Empty(store.FindByIssuer(cert.GetSubject(), new byte[] { 0x05 }, CertificateFindOptions.None));
			}
		}
	}
}
