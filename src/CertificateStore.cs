using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

// ReSharper disable RedundantNameQualifier
// ReSharper disable ConvertIfStatementToReturnStatement
// ReSharper disable InconsistentNaming

/// <summary>
/// Provides access to a reusable collection of certificates backed by a system certificate store or by memory.
/// </summary>
public sealed class CertificateStore : IEnumerable<Certificate>, IEnumerable, IDisposable
{
	#region Private fields

	const int X509_PKCS7_ENCODING = 0x10001;
	const int CERT_STORE_PROV_MEMORY = 2;
	const int CERT_STORE_PROV_SYSTEM = 10;
	const int CERT_STORE_OPEN_EXISTING_FLAG = 0x4000;
	const int CERT_SYSTEM_STORE_CURRENT_USER = 0x10000;
	const int CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x20000;
	const int CERT_STORE_ADD_NEW = 1;
	const int CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES = 5;
	const int CERT_FIND_ISSUER_NAME = 0x20004;
	const int CERT_FIND_SUBJECT_CERT = 0xB0000;
	const int CERT_FIND_KEY_IDENTIFIER = 0xF0000;
	const int CERT_FIND_CERT_ID = 0x100000;
	const int PFX_EXPORT_FLAGS = 7;
	const int MAX_PFX_SIZE = 262144;
	const int NTE_BAD_KEY = unchecked((int)0x80090003);
	const int NTE_BAD_KEY_STATE = unchecked((int)0x8009000B);
	const int NTE_NO_KEY = unchecked((int)0x8009000D);
	const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);
	const int E_ACCESSDENIED = unchecked((int)0x80070005);

	/// <summary>
	/// Native store handle.
	/// </summary>
	IntPtr _hstore;

	/// <summary>
	/// Store wrapper; null for a plain in-memory collection.
	/// </summary>
	X509Store _store;

	/// <summary>
	/// Cached collection used when searching certificates without the native API.
	/// Maintained together with the store.
	/// </summary>
	List<CertificateKeyPair> entries;

	/// <summary>
	/// Collection name.
	/// </summary>
	readonly string _collectionName;

	/// <summary>
	/// Collection access.
	/// </summary>
	readonly CertificateChainEngine _collectionAccess;

	#endregion

	public IntPtr Handle { get { return _hstore; } }

	/// <summary>
	/// Closed means both the native handle and the wrapper are gone.
	/// </summary>
	internal bool IsClosed { get { return _hstore == IntPtr.Zero && _store == null; } }

	/// <summary>
	/// Populates X509Certificate2Collection with certificates from this store.
	/// </summary>
	/// <param name="certificates">Collection to be populated.</param>
	internal void CopyCertificatesTo(X509Certificate2Collection certificates)
	{
		// With native stores, the certificates are read from the handle. Otherwise they come from
		// the cached list.
		if (FeatureFlags.UseNativeStore)
		{
			foreach (Certificate cert in FindAll(CertificateFindOptions.None))
			{
				certificates.Add(cert.WindowsCertificate);
			}
			return;
		}

		foreach (CertificateKeyPair entry in entries)
		{
			certificates.Add(entry.ToX509());
		}
	}

	/// <summary>
	/// Creates collection of store entries from native collection.
	/// </summary>
	/// <param name="source">Collection to be converted.</param>
	/// <returns></returns>
	private static List<CertificateKeyPair> CreateCertificateList(X509Certificate2Collection source)
	{
		List<CertificateKeyPair> entries = new List<CertificateKeyPair>();
		foreach (X509Certificate2 cert in source)
		{
			CertificateKeyPair entry = new CertificateKeyPair(cert, null);
			entries.Add(entry);
		}
		return entries;
	}

	#region Properties

	internal string Name { get { return _collectionName; } }

	internal CertificateChainEngine Scope { get { return _collectionAccess; } }

	#endregion

	private static string GetStoreName(StoreName storeName)
	{
		switch (storeName)
		{
			case StoreName.AddressBook:
				return StringLookup.GetString(95750);
			case StoreName.AuthRoot:
				return StringLookup.GetString(95802);
			case StoreName.CertificateAuthority:
				return StringLookup.GetString(95793);
			case StoreName.Disallowed:
				return StringLookup.GetString(95790);
			case StoreName.My:
				return StringLookup.GetString(95779);
			case StoreName.Root:
				return StringLookup.GetString(95776);
			case StoreName.TrustedPeople:
				return StringLookup.GetString(95963);
			case StoreName.TrustedPublisher:
				return StringLookup.GetString(95949);
			default:
				throw new ArgumentException(StringLookup.GetString(95996), StringLookup.GetString(95976));
		}
	}

	private static string NormalizeStoreName(string collectionName)
	{
		if (!CoreUtilities.IsCompactPlatform)
			return collectionName;

		// Store names are compared lowercased with the invariant culture, so the current culture
		// cannot change a match.
		string name = collectionName.ToLower(CultureInfo.InvariantCulture);
		if (name == StringLookup.GetString(95902))
			return StringLookup.GetString(95750);
		if (name == StringLookup.GetString(95890))
			return StringLookup.GetString(95793);
		if (name == StringLookup.GetString(95887))
			return StringLookup.GetString(95790);
		if (name == StringLookup.GetString(95876))
			return StringLookup.GetString(95779);
		if (name == StringLookup.GetString(91833) || name == StringLookup.GetString(95873))
		{
			// Which name this store maps to depends on the runtime version.
			if (CoreUtilities.IsLegacyWindows8Runtime())
				return StringLookup.GetString(95776);
			return StringLookup.GetString(95931);
		}
		return collectionName;
	}

	/// <summary>
	/// Initializes new instance of CertificateStore class using the system store specified by collection name and access.
	/// </summary>
	/// <param name="collectionName">The store name.</param>
	/// <param name="collectionAccess">The location of the store.</param>
	/// <exception cref="CertificateException">Store cannot be opened with requested access or does not exist.</exception>
	/// <exception cref="ArgumentNullException"><c>collectionName</c> is null.</exception>
	/// <exception cref="ArgumentException">Name of the certificate store is empty or access is not a store location.</exception>
	public CertificateStore(string collectionName, CertificateChainEngine collectionAccess)
	{
		if (collectionName == null) throw new ArgumentNullException(StringLookup.GetString(95976));
		if (collectionName.Length == 0)
			throw new ArgumentException(StringLookup.GetString(95925), StringLookup.GetString(95976));

		// A location other than the current user or local machine is rejected before any store is
		// opened.
		if (collectionAccess != CertificateChainEngine.CurrentUser && collectionAccess != CertificateChainEngine.LocalMachine)
			throw new ArgumentException(StringLookup.GetString(95907), StringLookup.GetString(96075));

		collectionName = NormalizeStoreName(collectionName);

		_collectionName = collectionName;
		_collectionAccess = collectionAccess;

		if (FeatureFlags.UseNativeStore)
		{
			OpenNativeStore(collectionName, collectionAccess);
			return;
		}

		_store = OpenX509Store(collectionName, collectionAccess, true);
		entries = CreateCertificateList(_store.Certificates);
	}

	/// <summary>
	/// Initializes new instance using the store specified by collection name and given access.
	/// </summary>
	/// <param name="collectionName">One of the enumerated <see cref="StoreName" /> values.</param>
	/// <param name="collectionAccess">The location of the store.</param>
	public CertificateStore(StoreName collectionName, CertificateChainEngine collectionAccess)
		: this(GetStoreName(collectionName), collectionAccess) { }

	/// <summary>
	/// Initializes new instance of CertificateStore class using the current user's system store specified by collection name.
	/// </summary>
	/// <param name="collectionName">The store name.</param>
	public CertificateStore(string collectionName) : this(collectionName, CertificateChainEngine.CurrentUser) { }

	/// <summary>
	/// Initializes new instance using the current user's store specified by collection name.
	/// </summary>
	/// <param name="collectionName">One of the enumerated <see cref="StoreName" /> values.</param>
	public CertificateStore(StoreName collectionName)
		: this(GetStoreName(collectionName), CertificateChainEngine.CurrentUser) { }

	private static X509Store OpenX509Store(string collectionName, CertificateChainEngine access, bool writable)
	{
		StoreLocation location;

		if (access == CertificateChainEngine.CurrentUser)
			location = StoreLocation.CurrentUser;
		else if (access == CertificateChainEngine.LocalMachine)
			location = StoreLocation.LocalMachine;
		else
			throw new CertificateException(StringLookup.GetString(96066));

		OpenFlags storeAccess;

		// In a browser host the store is always opened read-only, and only known store names are
		// allowed.
		if (CoreUtilities.IsBrowserHost)
		{
			storeAccess = OpenFlags.ReadOnly;
			if (!IsKnownStore(collectionName, access))
			{
				string text = StringLookup.GetString(96002);

				throw new CertificateException(StringUtilities.Format(text, new object[] { collectionName }));
			}
		}
		else
		{
			// Elsewhere, a store that does not exist is not created. Opening it fails instead.
			storeAccess = OpenFlags.OpenExistingOnly;
		}

		if (writable && !CoreUtilities.IsBrowserHost)
		{
			storeAccess |= OpenFlags.ReadWrite;
		}

		try
		{
			X509Store store = new X509Store(collectionName, location);

			store.Open(storeAccess);

			return store;
		}
		catch (CryptographicException e)
		{
			string text = StringLookup.GetString(96199);

			throw new CertificateException(StringUtilities.Format(text, new object[] { collectionName }), e);
		}
	}

	internal CertificateStore(IEnumerable<Certificate> certificates) : this((IEnumerable)certificates) { }

	/// <summary>
	/// Initializes new instance of CertificateStore class using certificates from given collection.
	/// </summary>
	/// <param name="certificates">Initial collection of certificates.</param>
	public CertificateStore(ICollection certificates) : this((IEnumerable)certificates) { }

	private CertificateStore(IEnumerable certificates)
		: this()
	{
		if (certificates == null) throw new ArgumentNullException(StringLookup.GetString(92962));

		// If adding any item fails, the partly built store is disposed before the exception leaves
		// the constructor.
		bool successful = false;
		try
		{
			AddRange(certificates);
			successful = true;
		}
		finally
		{
			if (!successful)
			{
				Dispose();
			}
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CertificateStore"/> class from an existing native store handle.
	/// </summary>
	/// <param name="handle">An existing handle to a native store object.</param>
	[System.Security.SecurityCritical]
	internal CertificateStore(IntPtr handle)
	{
		// Same handle handover as when opening a native store: the wrapper keeps a duplicate, and
		// the handle passed in is closed here.
		_store = new X509Store(handle);
		FeatureFlags.CertCloseStore(handle, 0);
		_hstore = _store.StoreHandle;
		entries = CreateCertificateList(_store.Certificates);
	}

	/// <summary>
	/// Creates an empty instance of the collection.
	/// </summary>
	internal CertificateStore()
	{
		// Without native stores, an empty store is just an empty list, and no handle or wrapper is
		// opened.
		if (!FeatureFlags.UseNativeStore)
		{
			entries = new List<CertificateKeyPair>();
			return;
		}

		OpenMemoryStore();
	}

	/// <summary>
	/// Determines whether the store name and location are among the known ones.
	/// </summary>
	private static bool IsKnownStore(string collectionName, CertificateChainEngine access)
	{
		if (!CoreUtilities.IsCompactPlatform)
			return true;

		if (access != CertificateChainEngine.CurrentUser && access != CertificateChainEngine.LocalMachine)
			return false;

		string name = collectionName.ToLower(CultureInfo.InvariantCulture);
		return name == StringLookup.GetString(95902)
			|| name == StringLookup.GetString(95890)
			|| name == StringLookup.GetString(95887)
			|| name == StringLookup.GetString(95876)
			|| name == StringLookup.GetString(95873);
	}

	/// <summary>
	/// Determines if the store specified by collection name and access can be opened.
	/// </summary>
	/// <param name="collectionName">The store name.</param>
	/// <param name="collectionAccess">The location of the store.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>collectionName</c> is null.</exception>
	/// <exception cref="ArgumentException"><c>collectionName</c> is empty.</exception>
	public static bool Exists(string collectionName, CertificateChainEngine collectionAccess)
	{
		if (collectionName == null) throw new ArgumentNullException(StringLookup.GetString(95976));
		if (collectionName.Length == 0)
			throw new ArgumentException(StringLookup.GetString(95925), StringLookup.GetString(95976));

		if (FeatureFlags.UseNativeStore)
			return ExistsNative(collectionName, collectionAccess);

		collectionName = NormalizeStoreName(collectionName);

		if (!IsKnownStore(collectionName, collectionAccess))
			return false;

		try
		{
			X509Store store = OpenX509Store(collectionName, collectionAccess, false);
			store.Close();
			return true;
		}
		catch (CryptographicException e)
		{
			// On the compact platform, any failure to open the store counts as "does not exist".
			if (CoreUtilities.IsCompactPlatform)
				return false;

			int error = Marshal.GetLastWin32Error();
			// Error 2 (file not found) means the store is missing. Other open failures are raised
			// as CertificateException.
			if (error == 2)
				return false;

			throw new CertificateException(e.Message, e);
		}
	}

	/// <summary>
	/// Determines if the store specified by collection name and access can be opened.
	/// </summary>
	public static bool Exists(StoreName collectionName, CertificateChainEngine collectionAccess)
	{
		return Exists(GetStoreName(collectionName), collectionAccess);
	}

	/// <summary>
	/// Determines if the current user's store specified by collection name can be opened.
	/// </summary>
	public static bool Exists(string collectionName)
	{
		return Exists(collectionName, CertificateChainEngine.CurrentUser);
	}

	/// <summary>
	/// Determines if the current user's store specified by collection name can be opened.
	/// </summary>
	public static bool Exists(StoreName collectionName)
		{ return Exists(GetStoreName(collectionName), CertificateChainEngine.CurrentUser); }

	/// <summary>
	/// <b>This method has been deprecated.</b><br/>
	/// Please use Add method instead.
	/// </summary>
	/// <param name="certificate"></param>
	[Obsolete("This method has been deprecated. Please use Add method instead.", false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public void AddInMemory(Certificate certificate)
	{
		AddCertificate(certificate, false);
	}

	/// <summary>
	/// Adds certificates one by one from specified collection.
	/// </summary>
	/// <param name="certs">Collection with certificates.</param>
	internal void AddRange(IEnumerable certs)
	{
		foreach (object cert in certs)
		{
			object _cert = cert;
			// A null item or an item that is not a Certificate stops the whole range. Items added
			// before it stay in the store.
			if (_cert == null) throw new CertificateException(StringLookup.GetString(96155));
			Certificate _certificate = _cert as Certificate;
			if (_certificate == null) throw new CertificateException(StringLookup.GetString(96179));
			Add(_certificate);
		}
	}

	/// <summary>
	/// Adds certificate to this collection, replacing an existing one.
	/// </summary>
	/// <param name="certificate">Certificate to be added.</param>
	/// <exception cref="ArgumentNullException"><c>certificate</c> is null.</exception>
	public void Add(Certificate certificate)
	{
		AddCertificate(certificate, true);
	}

	/// <summary>
	/// Adds the certificate to this collection.
	/// </summary>
	/// <param name="certificate">Certificate to be added.</param>
	/// <param name="replace">Specifies whether an existing copy of the certificate is replaced.</param>
	/// <exception cref="ArgumentNullException"><c>certificate</c> is null.</exception>
	private void AddCertificate(Certificate certificate, bool replace)
	{
		if (certificate == null) throw new ArgumentNullException(StringLookup.GetString(57549));

		if (FeatureFlags.UseNativeStore)
		{
			AddNative(certificate, replace);
			return;
		}

		// Replacing means removing every existing copy first, so the cached list never holds
		// duplicates of one certificate.
		if (replace)
			Remove(certificate);

		PrivateKeyInfo key = certificate.GetPrivateKeyInfo();

		if (_store != null)
		{
			// Key container parameters are prepared before the certificate is added to the system
			// store, and only when a private key is present.
			if (CoreUtilities.HasRuntimeType && key != null)
			{
				string containerName = certificate.GetKeyContainerName();
				AsymmetricKeyAdapter.BuildCspParameters(key, containerName, FeatureFlags2.UseMachineKeyStore);
			}

			_store.Add(certificate.WindowsCertificate);
		}

		// The cached list is updated on every add, with or without a system store behind it, and
		// keeps the key alongside the certificate.
		entries.Add(new CertificateKeyPair(certificate.WindowsCertificate, key));
	}

	/// <summary>
	/// Deletes the certificate from this collection.
	/// </summary>
	/// <param name="certificate">Certificate to be removed.</param>
	/// <exception cref="ArgumentNullException"><c><paramref name="certificate"/></c> is null.</exception>
	public void Remove(Certificate certificate)
	{
		if (certificate == null) throw new ArgumentNullException(StringLookup.GetString(57549));

		if (FeatureFlags.UseNativeStore)
		{
			RemoveNative(certificate);
			return;
		}

		if (_store != null)
			_store.Remove(certificate.WindowsCertificate);

		byte[] rawData = certificate.GetRawCertData();
		// After RemoveAt, the index steps back so the element that moved into slot i is also
		// checked. Every copy with the same raw data is removed.
		for (int i = 0; i < entries.Count; i++)
		{
			if (entries[i].MatchesRawCertData(rawData))
			{
				entries.RemoveAt(i);
				i--;
			}
		}
	}

	/// <summary>
	/// Determines whether the certificate matches the requirement flags.
	/// </summary>
	/// <param name="item">Certificate to check.</param>
	/// <param name="requirements">Bit flags that need to be satisfied.</param>
	/// <returns>True if the certificate satisfies given requirements, otherwise false.</returns>
	private static bool IsMatching(Certificate item, CertificateFindOptions requirements)
	{
		if ((requirements & CertificateFindOptions.RequirePrivateKey) != 0 && !item.HasPrivateKey())
			return false;

		if ((requirements & CertificateFindOptions.RequireValidationResult) != 0 && !item.IsValid())
			return false;

		string[] keyUsage = item.GetEnhancedUsage();

		// A certificate with no key-usage list matches any usage request.
		if (keyUsage == null)
		{
			return true;
		}

		// Only the two authentication bits are compared. The other requirement bits were handled
		// above.
		CertificateFindOptions requested = requirements & (CertificateFindOptions.KeyUsageForServerAuthentication | CertificateFindOptions.KeyUsageForClientAuthentication);
		CertificateFindOptions realFlags = CertificateFindOptions.None;
		for (int i = 0; i < keyUsage.Length; i++)
		{
			string text = keyUsage[i];

			if (text != null)
			{
				if (text == StringLookup.GetString(1813))
				{
					realFlags |= CertificateFindOptions.KeyUsageForClientAuthentication;
				}
				else if (text == StringLookup.GetString(94328))
				{
					realFlags |= CertificateFindOptions.KeyUsageForServerAuthentication;
				}
				else if (text == StringLookup.GetString(1795))
				{
					realFlags |= CertificateFindOptions.KeyUsageForClientAuthentication;
					realFlags |= CertificateFindOptions.KeyUsageForServerAuthentication;
				}
			}

			// Returns as soon as the usages seen so far cover the request. With no usage
			// requested, this is true on the first element.
			if ((requested & realFlags) == requested)
			{
				return true;
			}
		}

		// Reached after the loop. For an empty usage array, this is true only when no
		// authentication usage was requested.
		return (requested & realFlags) == requested;
	}

	/// <summary>
	/// Gets all certificates from this store matching the name (or all when the name is null) and the flags.
	/// </summary>
	private void SearchCertificates(ArrayList result, string subjectName, CertificateFindOptions requirements)
	{
		if (FeatureFlags.UseNativeStore)
		{
			SearchNativeByName(result, subjectName, requirements);
			return;
		}

		foreach (CertificateKeyPair entry in entries)
		{
			Certificate cert = entry.ToCertificate(this);
			if (subjectName == null || cert.MatchesName(subjectName))
			{
				if (IsMatching(cert, requirements))
				{
					result.Add(cert);
				}
			}
		}
	}

	private void SearchCertificatesByCertificate(ArrayList result, Certificate certificate, CertificateFindOptions requirements)
	{
		if (FeatureFlags.UseNativeStore)
		{
			SearchNativeByCertificate(result, certificate, requirements);
			return;
		}

		byte[] rawData = certificate.GetRawCertData();

		foreach (CertificateKeyPair entry in entries)
		{
			if (!entry.MatchesRawCertData(rawData))
				continue;

			Certificate cert = entry.ToCertificate(this);
			if (IsMatching(cert, requirements))
			{
				result.Add(cert);
			}
		}
	}

	private void SearchCertificatesByIssuer(ArrayList result, DistinguishedName issuer, byte[] serialNumber, CertificateFindOptions requirements)
	{
		if (FeatureFlags.UseNativeStore)
		{
			SearchNativeByIssuer(result, issuer, serialNumber, requirements);
			return;
		}

		byte[] issuerName = issuer.CloneBytes();

		foreach (CertificateKeyPair entry in entries)
		{
			if (!IntegerValue.AreEqual(entry.ToX509().IssuerName.RawData, issuerName))
				continue;

			Certificate cert = entry.ToCertificate(this);
			if (serialNumber != null && !IntegerValue.AreEqual(cert.GetSerialNumber(), serialNumber))
				continue;

			if (IsMatching(cert, requirements))
			{
				result.Add(cert);
			}
		}
	}

	private void SearchCertificatesByKeyId(Flags4 keyIdKind, byte[] keyId, ArrayList result, CertificateFindOptions requirements)
	{
		if (FeatureFlags.UseNativeStore)
		{
			SearchNativeByKeyId(keyIdKind, keyId, result, requirements);
			return;
		}

		foreach (CertificateKeyPair entry in entries)
		{
			Certificate cert = entry.ToCertificate(this);
			if (IntegerValue.AreEqual(cert.GetKeyIdentifier(), keyId) && IsMatching(cert, requirements))
			{
				result.Add(cert);
			}
		}
	}

	/// <summary>
	/// Gets all certificates from this store with the given key identifier that match the flags.
	/// </summary>
	/// <param name="keyIdKind">Kind of the key identifier.</param>
	/// <param name="keyId">Key identifier.</param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>keyId</c> is null.</exception>
	public Certificate[] FindByKeyId(Flags4 keyIdKind, byte[] keyId, CertificateFindOptions requirements)
	{
		if (keyId == null)
			throw new ArgumentNullException(StringLookup.GetString(8531));

		ArrayList result = new ArrayList();
		SearchCertificatesByKeyId(keyIdKind, keyId, result, requirements);
		return (Certificate[])result.ToArray(typeof(Certificate));
	}

	/// <summary>
	/// Gets all certificates from this store issued by the given name that match the flags.
	/// </summary>
	/// <param name="issuer"></param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>issuer</c> is null.</exception>
	public Certificate[] FindBySubject(DistinguishedName issuer, CertificateFindOptions requirements)
	{
		if (issuer == null)
			throw new ArgumentNullException(StringLookup.GetString(94310));
		DistinguishedName[] issuers = { issuer };
		return FindCertificatesByIssuerNames(issuers, null, requirements);
	}

	/// <summary>
	/// Gets all certificates from this store with the given issuer and serial number that match the flags.
	/// </summary>
	/// <param name="issuer"></param>
	/// <param name="serialNumber"></param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>issuer</c> or <c>serialNumber</c> is null.</exception>
	public Certificate[] FindByIssuer(DistinguishedName issuer, byte[] serialNumber, CertificateFindOptions requirements)
	{
		if (issuer == null)
			throw new ArgumentNullException(StringLookup.GetString(94310));
		if (serialNumber == null)
			throw new ArgumentNullException(StringLookup.GetString(94239));

		DistinguishedName[] issuers = { issuer };
		return FindCertificatesByIssuerNames(issuers, serialNumber, requirements);
	}

	/// <summary>
	/// Gets array of certificates from the store issued by any of the given names.
	/// </summary>
	/// <param name="issuers"></param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>issuers</c> is null.</exception>
	public Certificate[] FindByIssuers(DistinguishedName[] issuers, CertificateFindOptions requirements)
	{
		if (issuers == null)
			throw new ArgumentNullException(StringLookup.GetString(94226));

		return FindCertificatesByIssuerNames(issuers, null, requirements);
	}

	/// <summary>
	/// Gets array of certificates from the store issued by any of the given names with the given serial number.
	/// </summary>
	/// <param name="issuers"></param>
	/// <param name="serialNumber"></param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>issuers</c> or <c>serialNumber</c> is null.</exception>
	public Certificate[] FindByIssuersAndKeyId(DistinguishedName[] issuers, byte[] serialNumber, CertificateFindOptions requirements)
	{
		if (issuers == null)
			throw new ArgumentNullException(StringLookup.GetString(94226));
		if (serialNumber == null)
			throw new ArgumentNullException(StringLookup.GetString(94239));

		return FindCertificatesByIssuerNames(issuers, serialNumber, requirements);
	}

	private Certificate[] FindCertificatesByIssuerNames(DistinguishedName[] issuers, byte[] serialNumber, CertificateFindOptions requirements)
	{
		// A null or empty issuer list gives an empty result, without opening the authority store.
		if (issuers == null || issuers.Length == 0)
			return new Certificate[0];

		if ((requirements & CertificateFindOptions.IncludeIssuers) != 0)
			issuers = PreprocessIssuers(issuers);

		ArrayList result = new ArrayList();

		for (int i = 0; i < issuers.Length; i++)
		{
			// Null entries in the issuer list are skipped.
			if (issuers[i] != null)
			{
				SearchCertificatesByIssuer(result, issuers[i], serialNumber, requirements);
			}
		}

		return (Certificate[])result.ToArray(typeof(Certificate));
	}

	/// <summary>
	/// Gets all copies of the given certificate from this store that match the flags.
	/// </summary>
	/// <param name="certificate"></param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>certificate</c> is null.</exception>
	public Certificate[] FindByCertificate(Certificate certificate, CertificateFindOptions requirements)
	{
		if (certificate == null) throw new ArgumentNullException(StringLookup.GetString(8521));

		ArrayList result = new ArrayList();
		SearchCertificatesByCertificate(result, certificate, requirements);
		return (Certificate[])result.ToArray(typeof(Certificate));
	}

	/// <summary>
	/// Gets all certificates from this store that match the flags.
	/// </summary>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	public Certificate[] FindAll(CertificateFindOptions requirements)
	{
		ArrayList result = new ArrayList();
		SearchCertificates(result, null, requirements);
		return (Certificate[])result.ToArray(typeof(Certificate));
	}

	/// <summary>
	/// Gets all certificates from this store matching the given name.
	/// </summary>
	/// <param name="subjectName">The name of the certificates.</param>
	/// <returns></returns>
	public Certificate[] FindByName(string subjectName)
	{
		return FindByNameAndUsage(subjectName, CertificateFindOptions.None);
	}

	/// <summary>
	/// Gets all certificates from this store matching the given name and flags.
	/// </summary>
	/// <param name="subjectName">The name of the certificates.</param>
	/// <param name="requirements">Bit flags that need to be satisfied for each certificate.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException"><c>subjectName</c> is null.</exception>
	public Certificate[] FindByNameAndUsage(string subjectName, CertificateFindOptions requirements)
	{
		if (subjectName == null) throw new ArgumentNullException(StringLookup.GetString(17051));

		ArrayList result = new ArrayList();
		SearchCertificates(result, subjectName, requirements);
		return (Certificate[])result.ToArray(typeof(Certificate));
	}

	/// <summary>
	/// Extends the list of issuer names with names of certificates found in the certificate authority store.
	/// </summary>
	/// <param name="issuers"></param>
	/// <returns></returns>
	private static DistinguishedName[] PreprocessIssuers(DistinguishedName[] issuers)
	{
		CertificateStore authorities;

		try
		{
			authorities = new CertificateStore(StoreName.CertificateAuthority);
		}
		catch (CertificateException)
		{
			// Only on the compact platform does a missing certificate authority store leave the
			// issuer list unchanged. Elsewhere the failure is passed on.
			if (!CoreUtilities.IsCompactPlatform)
				throw;
			return issuers;
		}

		ArrayList list = new ArrayList((ICollection)issuers);
		ArrayList found = new ArrayList((ICollection)issuers);
		ArrayList foundCerts = new ArrayList();
		// Follows issuer-to-subject links for at most 16 levels of the certificate authority
		// store, and stops early when a level adds no new names. The list also avoids revisiting a
		// name, so cycles end.
		for (int i = 0; i < 16; i++)
		{
			foundCerts.Clear();
			for (int j = 0; j < found.Count; j++)
			{
				authorities.SearchCertificatesByIssuer(foundCerts, (DistinguishedName)found[j], null, CertificateFindOptions.None);
			}

			found.Clear();
			for (int k = 0; k < foundCerts.Count; k++)
			{
				DistinguishedName subject = ((Certificate)foundCerts[k]).GetSubject();
				if (list.IndexOf(subject) < 0)
				{
					found.Add(subject);
					list.Add(subject);
				}
			}

			if (found.Count == 0) break;
		}
		return (DistinguishedName[])list.ToArray(typeof(DistinguishedName));
	}

	/// <summary>
	/// Exports the content of the native store as a password-protected PFX blob.
	/// </summary>
	/// <param name="password">Password protecting the blob.</param>
	/// <returns>PFX data.</returns>
	[System.Security.SecuritySafeCritical]
	internal byte[] ComputeHash(string password)
	{
		if (_hstore == IntPtr.Zero)
			throw new CryptographicException(StringLookup.GetString(94218));

		// A CRYPT_DATA_BLOB is a 32-bit byte count at offset 0 and a data pointer at offset
		// IntPtr.Size. With a null data pointer, the first export call only reports the size it
		// needs.
		using (NativeBuffer blob = new NativeBuffer(2 * IntPtr.Size))
		{
			blob.WriteInt32(0, 0);
			blob.WriteIntPtr(IntPtr.Size, IntPtr.Zero);
			if (FeatureFlags.PFXExportCertStoreEx(_hstore, blob.GetPointer(), password, IntPtr.Zero, (uint)PFX_EXPORT_FLAGS) == 0)
			{
				int error = Marshal.GetLastWin32Error();
				switch (error)
				{
					case NTE_BAD_KEY:
					case NTE_BAD_KEY_STATE:
						throw new CertificateException(StringLookup.GetString(94541));
					case NTE_NO_KEY:
						throw new CertificateException(StringLookup.GetString(94353));
					case CRYPT_E_NOT_FOUND:
						throw new CertificateException(StringLookup.GetString(94258));
					default:
						throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94570), new object[] { error }));
				}
			}

			// Size that the sizing call wrote back into the blob header.
			int size = blob.ReadInt32(0);

			if (size < 0)
			{
				throw new CertificateException(StringLookup.GetString(94473));
			}
			// Exports larger than 262144 bytes (256 KiB) are refused before any buffer of that
			// size is allocated.
			if (size > MAX_PFX_SIZE)
			{
				throw new CertificateException(StringLookup.GetString(94512));
			}

			// One allocation holds the blob header and the payload right after it. On 64-bit, a
			// 3000-byte export takes 16 + 3000 = 3016 bytes, with the data pointer set to base +
			// 16.
			using (NativeBuffer data = new NativeBuffer(size + 2 * IntPtr.Size))
			{
				data.WriteInt32(0, size);
				data.WriteIntPtr(IntPtr.Size, new IntPtr(data.GetPointer().ToInt64() + 2 * IntPtr.Size));

				// The second call fills the payload area that the header points to.
				if (FeatureFlags.PFXExportCertStoreEx(Handle, data.GetPointer(), password, IntPtr.Zero, (uint)PFX_EXPORT_FLAGS) == 0)
				{
					throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94570), new object[] { Marshal.GetLastWin32Error() }));
				}

				size = blob.ReadInt32(0);
				byte[] result = new byte[size];
				// The payload is copied out from just after the header, so the caller gets only
				// the PFX bytes.
				data.CopyTo(2 * IntPtr.Size, size, result, 0);
				return result;
			}
		}
	}

	/// <summary>
	/// Imports a password-protected PFX blob into a new store.
	/// </summary>
	/// <param name="data">PFX data.</param>
	/// <param name="password">Password protecting the data.</param>
	/// <param name="flags">Import flags.</param>
	/// <returns>Store holding the imported certificates.</returns>
	[System.Security.SecuritySafeCritical]
	internal static CertificateStore ImportPfx(byte[] data, string password, PfxImportFlags flags)
	{
		if (data == null) throw new ArgumentNullException(StringLookup.GetString(8531));
		if (password == null) throw new ArgumentNullException(StringLookup.GetString(25626));

		if ((flags & PfxImportFlags.AlwaysCngKeyStorage) != 0 && !FeatureFlags2.IsCngAvailable)
			throw new CryptographicException(StringLookup.GetString(94682));

		// The CNG preference is silently dropped on systems older than Vista. The "always CNG"
		// request fails above instead.
		if ((flags & PfxImportFlags.PreferCngKeyStorage) != 0 && !CoreUtilities.IsWindowsVistaOrLater)
			flags &= ~PfxImportFlags.PreferCngKeyStorage;

		// The no-persist-key flag is always removed, so the imported keys are kept.
		flags &= ~PfxImportFlags.NoPersistKey;

		IntPtr store = IntPtr.Zero;
		NativeBuffer blob = null;
		try
		{
			blob = new NativeBuffer(data.Length + 2 * IntPtr.Size);
			blob.WriteInt32(0, data.Length);
			blob.WriteIntPtr(IntPtr.Size, new IntPtr(blob.GetPointer().ToInt64() + 2 * IntPtr.Size));
			blob.CopyFrom(data, 0, data.Length, 2 * IntPtr.Size);

			// Data that is not a PFX blob is rejected before any password check.
			if (FeatureFlags.PFXIsPFXBlob(blob.GetPointer()) == 0)
				throw new CertificateException(StringLookup.GetString(94696));

			// An empty password does not match a PFX protected with no password at all. In that
			// case the no-password check is tried, and null is used for the import.
			if (FeatureFlags.PFXVerifyPassword(blob.GetPointer(), password, 0) == 0)
			{
				if (password.Length == 0 && FeatureFlags.PFXVerifyPassword(blob.GetPointer(), null, 0) != 0)
					password = null;

				// Raised only when the password was rejected and the no-password retry did not
				// apply.
				if (password != null)
					throw new CertificateException(StringLookup.GetString(94610));
			}

			store = FeatureFlags.PFXImportCertStore(blob.GetPointer(), password, (uint)flags);
			if (store == IntPtr.Zero)
			{
				throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94647), new object[] { Marshal.GetLastWin32Error() }));
			}
		}
		finally
		{
			if (blob != null)
				blob.Dispose();
		}

		return new CertificateStore(store);
	}

	#region Enumerator implementation

	IEnumerator<Certificate> IEnumerable<Certificate>.GetEnumerator()
	{
		// Enumeration runs over a snapshot array, so changing the store while enumerating does not
		// affect the loop.
		Certificate[] all = FindAll(CertificateFindOptions.None);
		return ((IEnumerable<Certificate>)all).GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return ((IEnumerable<Certificate>)this).GetEnumerator();
	}
	#endregion

	#region Dispose pattern implementation

	/// <summary>
	/// Closes the store; the store cannot be reopened. Calling this method will not destroy the store content.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Closing the wrapper frees the handle it owns, so _hstore is cleared with it, and the
			// cached list is set to null, so later list-based operations on the store cannot run.
			if (_store != null)
			{
				_store.Close();
				_store = null;
				_hstore = IntPtr.Zero;
				entries = null;
			}
		}
	}

	/// <summary>
	/// Finalizes an instance of the <see cref="CertificateStore"/> class.
	/// </summary>
	~CertificateStore()
	{
		Dispose(false);
	}

	#endregion

	#region API for Windows

	private static int GetSystemStoreLocation(CertificateChainEngine access)
	{
		return access == CertificateChainEngine.LocalMachine ? CERT_SYSTEM_STORE_LOCAL_MACHINE : CERT_SYSTEM_STORE_CURRENT_USER;
	}

	/// <summary>
	/// Opens a system store by name.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	private void OpenNativeStore(string collectionName, CertificateChainEngine access)
	{
		_hstore = FeatureFlags.CertOpenStore(new IntPtr(CERT_STORE_PROV_SYSTEM), X509_PKCS7_ENCODING, IntPtr.Zero,
			CERT_STORE_OPEN_EXISTING_FLAG | GetSystemStoreLocation(access), collectionName);

		if (_hstore == IntPtr.Zero)
			throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94808), new object[] { Marshal.GetLastWin32Error() }));

		// The wrapper is built from the raw handle and keeps its own duplicate of it, so the
		// original is closed. _hstore is then switched to the wrapper's handle, leaving exactly
		// one open handle, owned by _store.
		_store = new X509Store(_hstore);
		FeatureFlags.CertCloseStore(_hstore, 0);
		_hstore = _store.StoreHandle;
		entries = CreateCertificateList(_store.Certificates);
	}

	/// <summary>
	/// Opens memory store.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	private void OpenMemoryStore()
	{
		_hstore = FeatureFlags.CertOpenStore(new IntPtr(CERT_STORE_PROV_MEMORY), X509_PKCS7_ENCODING, IntPtr.Zero, 0, null);

		if (_hstore == IntPtr.Zero)
			throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94823), new object[] { Marshal.GetLastWin32Error() }));

		_store = new X509Store(_hstore);
		FeatureFlags.CertCloseStore(_hstore, 0);
		_hstore = _store.StoreHandle;
		entries = CreateCertificateList(_store.Certificates);
	}

	/// <summary>
	/// Probes whether the specified system store can be opened.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	private static bool ExistsNative(string collectionName, CertificateChainEngine access)
	{
		IntPtr hstore = FeatureFlags.CertOpenStore(new IntPtr(CERT_STORE_PROV_SYSTEM), X509_PKCS7_ENCODING, IntPtr.Zero,
			CERT_STORE_OPEN_EXISTING_FLAG | GetSystemStoreLocation(access), collectionName);

		if (hstore == IntPtr.Zero)
		{
			int error = Marshal.GetLastWin32Error();
			// Win32 errors 2 and 3 (file or path not found) mean the store does not exist. Any
			// other failure is raised.
			if (error == 2 || error == 3)
				return false;

			throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94808), new object[] { error }));
		}

		FeatureFlags.CertCloseStore(hstore, 0);
		return true;
	}

	[System.Security.SecuritySafeCritical]
	private void AddNative(Certificate certificate, bool replace)
	{
		// With replace, an existing copy is overwritten and keeps its properties. Without it,
		// adding a certificate already in the store fails and throws.
		int disposition = replace ? CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES : CERT_STORE_ADD_NEW;

		if (FeatureFlags.CertAddCertificateContextToStore(_hstore, certificate.Handle, disposition, IntPtr.Zero) == 0)
		{
			int error = Marshal.GetLastWin32Error();
			throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94781), new object[] { error }));
		}

		// The certificate's properties are reloaded after the add.
		certificate.RefreshProperties();
	}

	[System.Security.SecuritySafeCritical]
	private void RemoveNative(Certificate certificate)
	{
		Certificate[] found = FindByCertificate(certificate, CertificateFindOptions.None);
		if (found.Length == 0)
			return;

		for (int i = 0; i < found.Length; i++)
		{
			try
			{
				// Deleting a certificate from a store frees the context it is given, even when the
				// delete fails. A duplicate is passed so that found[i] still holds a context of
				// its own to dispose.
				IntPtr context = FeatureFlags.CertDuplicateCertificateContext(found[i].Handle);
				if (context == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94926), new object[] { error }));
				}

				if (FeatureFlags.CertDeleteCertificateFromStore(context) == 0)
				{
					int error = Marshal.GetLastWin32Error();
					// Access-denied is reported with its own message, apart from other delete
					// failures.
					if (error == E_ACCESSDENIED)
						throw new CertificateException(StringUtilities.Format(StringLookup.GetString(94874), new object[] { error }));

					throw new CertificateException(StringUtilities.Format(StringLookup.GetString(95047), new object[] { error }));
				}
			}
			finally
			{
				found[i].Dispose();
			}
		}
	}

	[System.Security.SecuritySafeCritical]
	private void SearchNativeByName(ArrayList result, string subjectName, CertificateFindOptions requirements)
	{
		IntPtr hcert = IntPtr.Zero;
		try
		{
			while (true)
			{
				// Each enumeration call frees the context passed in and returns the next one. The
				// finally block therefore only needs to free the last context when the loop is
				// left by an exception.
				hcert = FeatureFlags.CertEnumCertificatesInStore(_hstore, hcert);
				if (hcert == IntPtr.Zero)
					break;

				Certificate cert = new Certificate(hcert);
				if (subjectName != null && !cert.MatchesName(subjectName))
					continue;

				if (IsMatching(cert, requirements))
				{
					result.Add(cert);
				}
				else
				{
					cert.Dispose();
				}
			}
		}
		finally
		{
			if (hcert != IntPtr.Zero)
				FeatureFlags.CertFreeCertificateContext(hcert);
		}
	}

	/// <summary>
	/// Gets the pointer to the certificate info structure of the certificate context.
	/// </summary>
	private static IntPtr GetCertInfoPointer(Certificate cert)
	{
		IntPtr h = cert.Handle;

		// Reads the certificate-info pointer from the native certificate context. It is the fourth
		// pointer-sized slot (encoding type, encoded bytes, encoded length, info), so its offset
		// is 3 * IntPtr.Size, which is 24 on 64-bit.
		IntPtr info = NativeBuffer.ReadIntPtrAt(h, 3 * IntPtr.Size);

		if (info == IntPtr.Zero)
			throw new CryptographicException(StringLookup.GetString(94995));

		return info;
	}

	[System.Security.SecuritySafeCritical]
	private void SearchNativeByCertificate(ArrayList result, Certificate certificate, CertificateFindOptions requirements)
	{
		IntPtr hcert = IntPtr.Zero;

		// The subject-certificate search matches on this info pointer, which stays owned by the
		// given certificate.
		IntPtr info = GetCertInfoPointer(certificate);

		try
		{
			while (true)
			{
				// As with enumeration, passing the previous context lets the find call free it and
				// continue from there.
				hcert = FeatureFlags.CertFindCertificateInStore(_hstore, X509_PKCS7_ENCODING, 0, CERT_FIND_SUBJECT_CERT, info, hcert);

				if (hcert == IntPtr.Zero)
					break;

				Certificate cert = new Certificate(hcert);

				if (IsMatching(cert, requirements))
				{
					result.Add(cert);
					continue;
				}

				cert.Dispose();
			}
		}
		finally
		{
			if (hcert != IntPtr.Zero)
				FeatureFlags.CertFreeCertificateContext(hcert);
		}
	}

	[System.Security.SecuritySafeCritical]
	private void SearchNativeByIssuer(ArrayList result, DistinguishedName issuer, byte[] serialNumber, CertificateFindOptions requirements)
	{
		IntPtr hcert = IntPtr.Zero;
		NativeBuffer blob;

		if (serialNumber == null)
		{
			blob = issuer.ToNativeBuffer();
		}
		else
		{
			byte[] issuerName = issuer.CloneBytes();

			// The serial is reversed into a copy, so the caller's array is left unchanged.
			byte[] serial = new byte[serialNumber.Length];
			serialNumber.CopyTo(serial, 0);
			// CryptoAPI keeps serial numbers least-significant byte first, so the big-endian input
			// is reversed before it is compared.
			Array.Reverse(serial, 0, serial.Length);

			// The buffer is a CERT_ID with the issuer/serial choice (1) followed by two data
			// blobs, one for the issuer name and one for the serial. The raw bytes come after a
			// header of five pointer-sized slots. On 64-bit that header is 40 bytes, so the issuer
			// bytes start at base + 40 and the serial at base + 40 + issuer length.
			blob = new NativeBuffer(IntPtr.Size * 5 + issuerName.Length + serialNumber.Length);
			blob.WriteInt32(0, 1);
			blob.WriteInt32(IntPtr.Size, issuerName.Length);
			blob.WriteIntPtr(IntPtr.Size * 2, new IntPtr(blob.GetPointer().ToInt64() + IntPtr.Size * 5));
			blob.WriteInt32(IntPtr.Size * 3, serialNumber.Length);
			blob.WriteIntPtr(IntPtr.Size * 4, new IntPtr(blob.GetPointer().ToInt64() + IntPtr.Size * 5 + issuerName.Length));
			blob.CopyFrom(issuerName, 0, issuerName.Length, IntPtr.Size * 5);
			blob.CopyFrom(serial, 0, serial.Length, IntPtr.Size * 5 + issuerName.Length);
		}

		try
		{
			while (true)
			{
				if (serialNumber == null)
				{
					hcert = FeatureFlags.CertFindCertificateInStore(_hstore, X509_PKCS7_ENCODING, 0, CERT_FIND_ISSUER_NAME, blob.GetPointer(), hcert);
				}
				else
				{
					hcert = FeatureFlags.CertFindCertificateInStore(_hstore, X509_PKCS7_ENCODING, 0, CERT_FIND_CERT_ID, blob.GetPointer(), hcert);
				}

				if (hcert == IntPtr.Zero)
					break;

				Certificate cert = new Certificate(hcert);

				if (IsMatching(cert, requirements))
				{
					result.Add(cert);
				}
				else
				{
					cert.Dispose();
				}
			}
		}
		finally
		{
			if (hcert != IntPtr.Zero)
				FeatureFlags.CertFreeCertificateContext(hcert);
			if (blob != null)
				blob.Dispose();
		}
	}

	[System.Security.SecuritySafeCritical]
	private void SearchNativeByKeyId(Flags4 keyIdKind, byte[] keyId, ArrayList result, CertificateFindOptions requirements)
	{
		IntPtr hcert = IntPtr.Zero;

		NativeBuffer blob = new NativeBuffer(keyId.Length + 2 * IntPtr.Size);
		blob.WriteInt32(0, keyId.Length);
		blob.WriteIntPtr(IntPtr.Size, new IntPtr(blob.GetPointer().ToInt64() + 2 * IntPtr.Size));
		blob.CopyFrom(keyId, 0, keyId.Length, 2 * IntPtr.Size);

		try
		{
			while (true)
			{
				hcert = FeatureFlags.CertFindCertificateInStore(_hstore, X509_PKCS7_ENCODING, 0, CERT_FIND_KEY_IDENTIFIER, blob.GetPointer(), hcert);

				if (hcert == IntPtr.Zero)
					break;

				Certificate cert = new Certificate(hcert);

				if (IsMatching(cert, requirements))
				{
					result.Add(cert);
				}
				else
				{
					cert.Dispose();
				}
			}
		}
		finally
		{
			if (hcert != IntPtr.Zero)
				FeatureFlags.CertFreeCertificateContext(hcert);
			if (blob != null)
				blob.Dispose();
		}
	}

	#endregion
}
