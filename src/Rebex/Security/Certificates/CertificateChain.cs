using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Certificate chain: the leaf first, then each issuer, ending with the root when it was found.
	/// </summary>
	public class CertificateChain
	{
		/// <summary>
		/// Longest chain the builder follows, so a loop of cross-signed issuers ends.
		/// </summary>
		private const int MaxLength = 16;

		private readonly List<Certificate> _certificates = new List<Certificate>();

		public CertificateChain()
		{
		}

		public int Count
		{
			get { return _certificates.Count; }
		}

		public Certificate this[int index]
		{
			get { return _certificates[index]; }
		}

		/// <summary>
		/// Gets the first certificate, or null for an empty chain.
		/// </summary>
		public Certificate LeafCertificate
		{
			get { return _certificates.Count == 0 ? null : _certificates[0]; }
		}

		/// <summary>
		/// Gets the last certificate when it is self-issued, otherwise null.
		/// </summary>
		public Certificate RootCertificate
		{
			get
			{
				if (_certificates.Count == 0)
					return null;
				Certificate last = _certificates[_certificates.Count - 1];
				return IsSelfIssued(last) ? last : null;
			}
		}

		public void Add(Certificate certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException(StringLookup.GetString(8521));
			_certificates.Add(certificate);
		}

		public static CertificateChainEngine GetDefaultEngine()
		{
			return CertificateChainEngine.CurrentUser;
		}

		public static CertificateChain BuildFrom(Certificate certificate)
		{
			return Build(certificate, null, GetDefaultEngine());
		}

		public static CertificateChain BuildFrom(Certificate certificate, CertificateChainEngine engine)
		{
			return Build(certificate, null, engine);
		}

		/// <summary>
		/// Builds the chain from the leaf upward. Issuers are looked up in the extra certificates
		/// first, then in the engine's intermediate and root stores; a candidate is taken when its
		/// subject is the issuer name and its key verifies the signature.
		/// </summary>
		internal static CertificateChain Build(Certificate certificate, CertificateStore extraCertificates, CertificateChainEngine engine)
		{
			if (certificate == null)
				throw new ArgumentNullException(StringLookup.GetString(8521));

			if (engine == CertificateChainEngine.Auto)
				engine = GetDefaultEngine();

			List<Certificate> candidates = new List<Certificate>();
			if (extraCertificates != null)
				candidates.AddRange(extraCertificates.FindAll(CertificateFindOptions.None));
			AddStoreCertificates(candidates, StoreName.CertificateAuthority, engine);
			AddStoreCertificates(candidates, StoreName.Root, engine);

			CertificateChain chain = new CertificateChain();
			chain.Add(certificate);
			Certificate current = certificate;
			while (chain.Count < MaxLength && !IsSelfIssued(current))
			{
				Certificate issuer = FindIssuer(current, candidates, chain);
				if (issuer == null)
					break;
				chain.Add(issuer);
				current = issuer;
			}
			return chain;
		}

		/// <summary>
		/// The system certificate stores are read only on Windows (through crypt32); elsewhere a
		/// chain is built from the extra certificates alone and no root is trusted.
		/// </summary>
		private static bool HasSystemStores(CertificateChainEngine engine)
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT
				&& (engine == CertificateChainEngine.CurrentUser || engine == CertificateChainEngine.LocalMachine);
		}

		private static void AddStoreCertificates(List<Certificate> candidates, StoreName name, CertificateChainEngine engine)
		{
			if (!HasSystemStores(engine))
				return;
			if (!CertificateStore.Exists(name, engine))
				return;
			using (CertificateStore store = new CertificateStore(name, engine))
			{
				candidates.AddRange(store.FindAll(CertificateFindOptions.None));
			}
		}

		private static Certificate FindIssuer(Certificate certificate, List<Certificate> candidates, CertificateChain chain)
		{
			DistinguishedName issuerName = certificate.GetIssuer();
			foreach (Certificate candidate in candidates)
			{
				if (!issuerName.Equals(candidate.GetSubject()) || chain.Contains(candidate))
					continue;
				if (IsSignedBy(certificate, candidate))
					return candidate;
			}
			return null;
		}

		private bool Contains(Certificate certificate)
		{
			byte[] hash = certificate.GetHash();
			foreach (Certificate item in _certificates)
			{
				if (IntegerValue.AreEqual(item.GetHash(), hash))
					return true;
			}
			return false;
		}

		private static bool IsSelfIssued(Certificate certificate)
		{
			return certificate.GetIssuer().Equals(certificate.GetSubject());
		}

		private static bool IsSignedBy(Certificate certificate, Certificate issuer)
		{
			try
			{
				return certificate.IsSignedBy(issuer);
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		public ValidationResult Validate(string commonName, ValidationOptions options)
		{
			return ValidateChain(commonName, options, GetDefaultEngine());
		}

		public ValidationResult Validate(string commonName, ValidationOptions options, CertificateChainEngine engine)
		{
			return ValidateChain(commonName, options, engine);
		}

		/// <summary>
		/// Validates the chain: validity periods, each signature against the next certificate's
		/// key, a root that is trusted by the engine's root store, and the common name of the leaf
		/// when one is given.
		/// </summary>
		internal ValidationResult ValidateChain(string commonName, ValidationOptions options, CertificateChainEngine engine)
		{
			if (engine == CertificateChainEngine.Auto)
				engine = GetDefaultEngine();

			ValidationStatus status = 0;
			if (_certificates.Count == 0)
				return new ValidationResult(false, ValidationStatus.IncompleteChain, 0);

			DateTime now = DateTime.UtcNow;
			for (int i = 0; i < _certificates.Count; i++)
			{
				Certificate certificate = _certificates[i];
				if (now < certificate.GetEffectiveDate().ToUniversalTime() || now > certificate.GetExpirationDate().ToUniversalTime())
					status |= ValidationStatus.TimeNotValid;

				Certificate issuer = i + 1 < _certificates.Count ? _certificates[i + 1] : (IsSelfIssued(certificate) ? certificate : null);
				if (issuer == null)
					continue;
				try
				{
					if (!certificate.IsSignedBy(issuer))
						status |= ValidationStatus.SignatureNotValid;
				}
				catch (CryptographicException)
				{
					status |= ValidationStatus.UnsupportedSignatureAlgorithm;
				}
			}

			Certificate root = RootCertificate;
			if (root == null)
				status |= ValidationStatus.IncompleteChain;
			else if (!IsTrusted(root, engine))
				status |= ValidationStatus.RootNotTrusted;

			if (commonName != null && !MatchesHostName(LeafCertificate, commonName))
				status |= ValidationStatus.CnNotMatch;

			return new ValidationResult(status == 0, status, 0);
		}

		private static bool IsTrusted(Certificate root, CertificateChainEngine engine)
		{
			if (!HasSystemStores(engine))
				return false;
			if (!CertificateStore.Exists(StoreName.Root, engine))
				return false;
			using (CertificateStore store = new CertificateStore(StoreName.Root, engine))
			{
				return store.FindByCertificate(root, CertificateFindOptions.None).Length > 0;
			}
		}

		/// <summary>
		/// Compares the host name with the leaf's common name, ignoring case; a leading "*." label
		/// in the common name matches exactly one label.
		/// </summary>
		private static bool MatchesHostName(Certificate leaf, string hostName)
		{
			string name = leaf.GetCommonName();
			if (name == null)
				return false;
			if (string.Equals(name, hostName, StringComparison.OrdinalIgnoreCase))
				return true;
			if (name.StartsWith("*.", StringComparison.Ordinal))
			{
				int dot = hostName.IndexOf('.');
				return dot > 0 && string.Equals(name.Substring(1), hostName.Substring(dot), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		/// <summary>
		/// Verifies a signature of a hash with the leaf certificate's public key.
		/// </summary>
		internal bool VerifyHash(byte[] hash, byte[] signature, SignatureParameters parameters)
		{
			if (LeafCertificate == null)
				throw new CryptographicException();
			return LeafCertificate.VerifyHash(hash, signature, parameters);
		}
	}
}
