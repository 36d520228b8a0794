using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// An SSH public key, read from its wire blob (RFC 4253 6.6: string key type, then mpint e and
	/// mpint n for RSA, or mpint p, q, g and y for DSS) or taken from an X.509 certificate.
	/// </summary>
	public class SshPublicKey
	{
		private readonly byte[] blob;
		private readonly SshHostKeyAlgorithm keyAlgorithm;
		private readonly RSAParameters rsaParameters;
		private readonly DSAParameters dsaParameters;
		private readonly Certificate certificate;

		public SshPublicKey(byte[] keyBlob)
		{
			if (keyBlob == null)
				throw new ArgumentNullException("keyBlob");

			BinaryBuffer reader = new BinaryBuffer(keyBlob);
			string keyType = reader.ReadBlockString();
			if (keyType == StringLookup.GetString(22367))
			{
				this.keyAlgorithm = SshHostKeyAlgorithm.RSA;
				this.rsaParameters.Exponent = reader.ReadEncodedBytes();
				this.rsaParameters.Modulus = reader.ReadEncodedBytes();
			}
			else if (keyType == StringLookup.GetString(22374))
			{
				this.keyAlgorithm = SshHostKeyAlgorithm.DSS;
				this.dsaParameters.P = reader.ReadEncodedBytes();
				this.dsaParameters.Q = reader.ReadEncodedBytes();
				this.dsaParameters.G = reader.ReadEncodedBytes();
				this.dsaParameters.Y = reader.ReadEncodedBytes();
			}
			else
			{
				// Only RSA and DSS keys have managed implementations here.
				throw new NotSupportedException();
			}
			this.blob = (byte[])keyBlob.Clone();
		}

		public SshPublicKey(Certificate certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException("certificate");

			this.certificate = certificate;
			this.keyAlgorithm = SshHostKeyAlgorithm.Certificate;
			this.blob = certificate.GetRawCertData();
		}

		/// <summary>
		/// The key type; certificate keys give Certificate.
		/// </summary>
		public SshHostKeyAlgorithm KeyAlgorithm
		{
			get { return this.keyAlgorithm; }
		}

		/// <summary>
		/// Key size in bits: the modulus length for RSA, the length of p for DSS.
		/// </summary>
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
		/// The fingerprint of the key blob (the certificate data for certificate keys).
		/// </summary>
		public SshFingerprint Fingerprint
		{
			get { return new SshFingerprint(this.blob); }
		}

		/// <summary>
		/// Maps an SSH host key or signature algorithm name to its key type. The X.509 names give
		/// Certificate; unknown names give None.
		/// </summary>
		public static SshHostKeyAlgorithm GetAlgorithm(string algorithmName)
		{
			if (algorithmName == StringLookup.GetString(22367)
				|| algorithmName == StringLookup.GetString(22359)
				|| algorithmName == StringLookup.GetString(22346)
				|| algorithmName == StringLookup.GetString(22397))
				return SshHostKeyAlgorithm.RSA;
			if (algorithmName == StringLookup.GetString(22374))
				return SshHostKeyAlgorithm.DSS;
			if (algorithmName == StringLookup.GetString(22302)
				|| algorithmName == StringLookup.GetString(22286)
				|| algorithmName == StringLookup.GetString(22334))
				return SshHostKeyAlgorithm.Certificate;
			if (algorithmName == StringLookup.GetString(22495))
				return SshHostKeyAlgorithm.ED25519;
			if (algorithmName == StringLookup.GetString(22483))
				return SshHostKeyAlgorithm.ECDsaNistP256;
			if (algorithmName == StringLookup.GetString(22527))
				return SshHostKeyAlgorithm.ECDsaNistP384;
			if (algorithmName == StringLookup.GetString(22507))
				return SshHostKeyAlgorithm.ECDsaNistP521;
			return SshHostKeyAlgorithm.None;
		}

		/// <summary>
		/// The hash a signature algorithm signs with: SHA-512 for one SHA-2 RSA name, SHA-256 for
		/// the other SHA-2 names, SHA-1 for the plain RSA and DSS names and the rest.
		/// </summary>
		internal static HashingAlgorithmId GetHashAlgorithm(string algorithmName)
		{
			if (algorithmName == StringLookup.GetString(22346))
				return HashingAlgorithmId.SHA512;
			if (algorithmName == StringLookup.GetString(22359)
				|| algorithmName == StringLookup.GetString(22397)
				|| algorithmName == StringLookup.GetString(22334))
				return HashingAlgorithmId.SHA256;
			return HashingAlgorithmId.SHA1;
		}

		internal static HashAlgorithm CreateHash(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.SHA256:
					return SHA256.Create();
				case HashingAlgorithmId.SHA512:
					return SHA512.Create();
				default:
					return SHA1.Create();
			}
		}

		internal static SignatureHashAlgorithm ToSignatureHash(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.SHA256:
					return SignatureHashAlgorithm.SHA256;
				case HashingAlgorithmId.SHA512:
					return SignatureHashAlgorithm.SHA512;
				default:
					return SignatureHashAlgorithm.SHA1;
			}
		}

		/// <summary>
		/// Verifies an SSH signature blob (string algorithm name, string signature) over the data,
		/// hashing with the hash of the given signature algorithm.
		/// </summary>
		public bool VerifySignature(byte[] data, byte[] signature, string algorithmName)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (signature == null)
				throw new ArgumentNullException("signature");

			BinaryBuffer reader = new BinaryBuffer(signature);
			reader.ReadBlockString();
			byte[] value = reader.ReadBlock();

			HashingAlgorithmId hashId = GetHashAlgorithm(algorithmName);
			switch (this.keyAlgorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					using (ManagedRsa rsa = new ManagedRsa())
					using (HashAlgorithm hash = CreateHash(hashId))
					{
						rsa.ImportParameters(this.rsaParameters);
						return rsa.VerifyDataPkcs1(data, hash, value);
					}
				case SshHostKeyAlgorithm.DSS:
					using (DsaAlgorithm dsa = new DsaAlgorithm())
					{
						dsa.ImportParameters(this.dsaParameters);
						return dsa.VerifySignature(HashComputer2.ComputeHash(HashingAlgorithmId.SHA1, data), value);
					}
				default:
					byte[] digest = HashComputer2.ComputeHash(hashId, data);
					return this.certificate.VerifyHash(digest, ToSignatureHash(hashId), value);
			}
		}
	}
}
