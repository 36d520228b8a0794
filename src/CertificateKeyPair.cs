/*
 * Keeps a certificate's raw encoded bytes, its hash and a private key together. The pair can
 * rebuild the certificate as a Rebex Certificate or as an X509Certificate2, and can be matched
 * against a hash or raw bytes by content comparison.
 */
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

internal struct CertificateKeyPair
{
	private readonly PrivateKeyInfo _privateKey;
	private readonly byte[] _rawData;
	private readonly byte[] _hash;

	public CertificateKeyPair(X509Certificate2 certificate, PrivateKeyInfo privateKeyInfo)
	{
		_privateKey = privateKeyInfo;
		_rawData = certificate.GetRawCertData();
		_hash = CertificateUtils.ComputeHash(certificate);
	}

	public Certificate ToCertificate(CertificateStore store)
	{
		return Certificate.FromRawData(_rawData, _privateKey, !store.IsClosed);
	}

	public X509Certificate2 ToX509()
	{
		return new X509Certificate2(_rawData);
	}

	public bool MatchesHash(byte[] hash)
	{
		return IntegerValue.AreEqual(hash, _hash);
	}

	public bool MatchesRawCertData(byte[] rawData)
	{
		return IntegerValue.AreEqual(rawData, _rawData);
	}

	/// <summary>
	/// Returns the stored array itself, so changing it changes what later matches and conversions
	/// see.
	/// </summary>
	public byte[] GetRawData()
	{
		return _rawData;
	}
}
