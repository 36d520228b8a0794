using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Net
{
	/// <summary>
	/// An SSH private key (RSA or DSS, or a certificate with its private key) that gives its
	/// public key blob and SSH signatures.
	/// </summary>
	public class SshPrivateKey
	{
		private readonly SshHostKeyAlgorithm keyAlgorithm;
		private readonly RSAParameters rsaParameters;
		private readonly DSAParameters dsaParameters;
		private readonly Certificate certificate;

		/// <summary>
		/// Loads a private key in any format PrivateKeyInfo reads.
		/// </summary>
		public SshPrivateKey(byte[] data, string password)
		{
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.Load(data, password);
			switch (info.KeyAlgorithm.GetAsymmetricKeyAlgorithmId())
			{
				case AsymmetricKeyAlgorithmId.RSA:
					this.keyAlgorithm = SshHostKeyAlgorithm.RSA;
					this.rsaParameters = info.GetRsaParameters();
					break;
				case AsymmetricKeyAlgorithmId.DSA:
					this.keyAlgorithm = SshHostKeyAlgorithm.DSS;
					this.dsaParameters = info.GetDsaParameters();
					break;
				default:
					throw new NotSupportedException();
			}
		}

		internal SshPrivateKey(RSAParameters parameters)
		{
			this.keyAlgorithm = SshHostKeyAlgorithm.RSA;
			this.rsaParameters = parameters;
		}

		internal SshPrivateKey(DSAParameters parameters)
		{
			this.keyAlgorithm = SshHostKeyAlgorithm.DSS;
			this.dsaParameters = parameters;
		}

		/// <summary>
		/// A key held by a certificate; the certificate must have its private key.
		/// </summary>
		public SshPrivateKey(Certificate certificate)
		{
			this.keyAlgorithm = SshHostKeyAlgorithm.Certificate;
			this.certificate = certificate;
		}

		/// <summary>
		/// The key type; certificate keys give Certificate (the collection then looks at the
		/// certificate's own key algorithm).
		/// </summary>
		public SshHostKeyAlgorithm KeyAlgorithm
		{
			get { return this.keyAlgorithm; }
		}

		/// <summary>
		/// The certificate of a certificate key, otherwise null.
		/// </summary>
		public Certificate Certificate
		{
			get { return this.certificate; }
		}

		public int KeySize
		{
			get
			{
				switch (this.keyAlgorithm)
				{
					case SshHostKeyAlgorithm.RSA:
						return LargeInteger.FromUnsignedBytes(this.rsaParameters.Modulus).BitLength();
					case SshHostKeyAlgorithm.DSS:
						return LargeInteger.FromUnsignedBytes(this.dsaParameters.P).BitLength();
					default:
						return this.certificate.GetKeySize();
				}
			}
		}

		/// <summary>
		/// The public key blob (RFC 4253 6.6); for certificate keys the certificate data.
		/// </summary>
		public byte[] GetPublicKeyBlob()
		{
			BinaryBuffer writer = new BinaryBuffer();
			switch (this.keyAlgorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					writer.WriteString(StringLookup.GetString(22367));
					writer.WriteEncodedBytes(this.rsaParameters.Exponent);
					writer.WriteEncodedBytes(this.rsaParameters.Modulus);
					break;
				case SshHostKeyAlgorithm.DSS:
					writer.WriteString(StringLookup.GetString(22374));
					writer.WriteEncodedBytes(this.dsaParameters.P);
					writer.WriteEncodedBytes(this.dsaParameters.Q);
					writer.WriteEncodedBytes(this.dsaParameters.G);
					writer.WriteEncodedBytes(this.dsaParameters.Y);
					break;
				default:
					return this.certificate.GetRawCertData();
			}
			return writer.ToArray();
		}

		/// <summary>
		/// Signs the data under the given signature algorithm and returns the SSH signature blob:
		/// string algorithm name, string signature. RSA signatures are PKCS#1 v1.5, left-padded to
		/// the modulus length; DSS signatures are r and s, 20 bytes each, over a SHA-1 hash.
		/// The last argument is not used by these key types.
		/// </summary>
		public byte[] SignData(byte[] data, string algorithmName, bool useSha2)
		{
			HashingAlgorithmId hashId = SshPublicKey.GetHashAlgorithm(algorithmName);
			string signatureName = algorithmName;
			byte[] signature;
			switch (this.keyAlgorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					using (ManagedRsa rsa = new ManagedRsa())
					using (HashAlgorithm hash = SshPublicKey.CreateHash(hashId))
					{
						rsa.ImportParameters(this.rsaParameters);
						signature = PadLeft(rsa.SignDataPkcs1(data, hash), (rsa.KeySize + 7) / 8);
					}
					break;
				case SshHostKeyAlgorithm.DSS:
					using (DsaAlgorithm dsa = new DsaAlgorithm())
					{
						dsa.ImportParameters(this.dsaParameters);
						signature = dsa.CreateSignature(HashComputer2.ComputeHash(HashingAlgorithmId.SHA1, data));
					}
					break;
				default:
					// The X.509 names sign with the plain key type name inside the blob.
					signatureName = this.certificate.KeyAlgorithm == Rebex.Security.Certificates.KeyAlgorithm.DSA
						? StringLookup.GetString(22374)
						: StringLookup.GetString(22367);
					signature = this.certificate.SignHash(HashComputer2.ComputeHash(hashId, data), SshPublicKey.ToSignatureHash(hashId), false);
					break;
			}

			BinaryBuffer writer = new BinaryBuffer();
			writer.WriteString(signatureName);
			writer.WriteBlock(signature);
			return writer.ToArray();
		}

		private static byte[] PadLeft(byte[] value, int length)
		{
			if (value.Length >= length)
				return value;
			byte[] result = new byte[length];
			Buffer.BlockCopy(value, 0, result, length - value.Length, value.Length);
			return result;
		}
	}
}
