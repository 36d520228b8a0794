/*
 * Holds the TLS settings for one side of a handshake and works out from them what a handshake may
 * actually use. Public setters write private fields, and most of them first call EnsureWritable.
 * AsReadOnly clones the instance and freezes the copy, so setter calls made later on the original
 * do not reach the snapshot. Internal helpers filter the stored values against FIPS-only mode,
 * engine support and the operating system: GetEffectiveVersion, GetAvailableCipherSuites,
 * GetResolvedItems and IsCurveSupported. Clone copies references, so arrays and objects are shared
 * between copies rather than duplicated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Fields that the members above use as defaults are declared and initialized at the end of the
/// class. Those initializers run before the constructor body, so the defaults are in place by the
/// time SetConfiguredItems is called.
/// </summary>
internal class TlsSettings : IPropertyStore
{
	/// <summary>
	/// Set only on the copy that AsReadOnly returns; once true, every setter that calls
	/// EnsureWritable throws.
	/// </summary>
	private bool isReadOnly;

	private ConfigHandler configHandler;

	private bool allowRenegotiation;

	private bool preferTaskBasedCore;

	/// <summary>
	/// Kept in step with resolvedItems by SetConfiguredItems: resolvedItems[i] is the scheme
	/// resolved from configuredItems[i].
	/// </summary>
	private CipherSuiteName[] configuredItems;

	private SignatureScheme[] resolvedItems;

	private string serverName;

	private CertificateChain clientCertificateChain;

	private TlsSession session;

	/// <summary>
	/// Still read by the Session getter as a fallback lookup key and carried over by Clone.
	/// </summary>
	private string sessionId;

	private DistinguishedName[] acceptableCertificateAuthorities;

	private CertificateSelector certificateSelector;

	private DiffieHellmanParameters diffieHellmanGroup;

	private System.Security.Cryptography.RSAParameters rsaKeyParameters;

	private bool useLegacyHandshake;

	private SequencePair transport;

	/// <summary>
	/// Starts with two configured items so that GetResolvedItems has something to return without
	/// any setup. Any later SetConfiguredItems call replaces both arrays.
	/// </summary>
	public TlsSettings()
	{
		this.SetConfiguredItems(new CipherSuiteName[]
		{
			CipherSuiteName.Aes128GcmSuite,
			CipherSuiteName.Aes256GcmSuite
		});
	}

	/// <summary>
	/// Produces a shallow copy field by field; isReadOnly is not copied, so cloning a frozen
	/// instance yields a writable one. The new instance first runs the constructor's
	/// SetConfiguredItems, and the initializer then overwrites configuredItems and resolvedItems
	/// with this instance's arrays. Any field added to the class must also be added here, or clones
	/// silently fall back to its default.
	/// </summary>
	public TlsSettings Clone()
	{
		TlsSettings settings = new TlsSettings
		{
			version = this.version,
			handshakeMode = this.handshakeMode,
			configHandler = this.configHandler,
			allowRenegotiation = this.allowRenegotiation,
			preferTaskBasedCore = this.preferTaskBasedCore,
			cipherSuites = this.cipherSuites,
			ellipticCurves = this.ellipticCurves,
			serverName = this.serverName,
			certificateVerifier = this.certificateVerifier,
			clientCertificateChain = this.clientCertificateChain,
			certificateRequestHandler = this.certificateRequestHandler,
			session = this.session,
			sessionId = this.sessionId,
			acceptableCertificateAuthorities = this.acceptableCertificateAuthorities,
			certificateSelector = this.certificateSelector,
			rsaKeyParameters = this.rsaKeyParameters,
			diffieHellmanGroup = this.diffieHellmanGroup,
			minimumDiffieHellmanKeySize = this.minimumDiffieHellmanKeySize,
			cipherSuiteList = this.cipherSuiteList,
			UseLegacyHandshake = this.useLegacyHandshake,
			transport = this.transport,
			extensionSet = this.extensionSet,
			configuredItems = this.configuredItems,
			resolvedItems = this.resolvedItems,
			keyExchangeMode = this.keyExchangeMode,
			applicationProtocols = this.applicationProtocols
		};
		return settings;
	}

	/// <summary>
	/// Freezes a clone rather than this instance, so the caller's own object stays editable.
	/// </summary>
	internal TlsSettings AsReadOnly()
	{
		TlsSettings settings = this.Clone();
		settings.isReadOnly = true;
		return settings;
	}

	/// <summary>
	/// Called by guarded setters before they assign, so a rejected write leaves the field
	/// unchanged.
	/// </summary>
	private void EnsureWritable()
	{
		if (this.isReadOnly)
		{
			throw new InvalidOperationException(StringLookup.GetString(724));
		}
	}

	internal bool IsFrozen
	{
		get
		{
			return this.isReadOnly;
		}
	}

	public TlsVersion Version
	{
		get
		{
			return this.version;
		}
		set
		{
			this.EnsureWritable();
			this.version = value;
		}
	}

	public bool AllowRenegotiation
	{
		get
		{
			return this.allowRenegotiation;
		}
		set
		{
			this.EnsureWritable();
			this.allowRenegotiation = value;
		}
	}

	/// <summary>
	/// Chooses among three names: one when the version is exactly SSL30, one when the SSL30 flag is
	/// absent, and one when SSL30 is combined with other flags.
	/// </summary>
	internal string GetVersionName()
	{
		if (this.version == TlsVersion.SSL30)
		{
			return StringLookup.GetString(6480);
		}
		if ((this.version & TlsVersion.SSL30) == 0)
		{
			return StringLookup.GetString(28292);
		}
		return StringLookup.GetString(6476);
	}

	/// <summary>
	/// In FIPS-only mode only the TLS 1.0 to 1.3 flags survive the mask; for example SSL30 | TLS12
	/// yields TLS12. Outside that mode the stored version is returned unchanged.
	/// </summary>
	internal TlsVersion GetEffectiveVersion()
	{
		if (!FeatureFlags2.FipsOnly)
		{
			return this.version;
		}
		return this.version & (TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12 | TlsVersion.TLS13);
	}

	internal SequencePair Transport
	{
		get
		{
			return this.transport;
		}
		set
		{
			this.transport = value;
		}
	}

	internal bool HasTransport
	{
		get
		{
			return this.transport != null;
		}
	}

	public KeyUsage Entity
	{
		get
		{
			return this.handshakeMode;
		}
		set
		{
			this.EnsureWritable();
			this.handshakeMode = value;
		}
	}

	public ConfigHandler ConfigHandler
	{
		get
		{
			return this.configHandler;
		}
		set
		{
			this.configHandler = value;
		}
	}

	/// <summary>
	/// Starts from the CipherSuites flags and removes suites in stages. Each stage only clears
	/// bits, so the result is always a subset of what was configured.
	/// </summary>
	internal TlsCipherSuite GetAvailableCipherSuites()
	{
		TlsCipherSuite tlsCipherSuite = this.cipherSuites;
		if (!this.preferTaskBasedCore)
		{
			// When preferTaskBasedCore is false, this mask clears a fixed group of suite flags.
			tlsCipherSuite = (TlsCipherSuite)((long)tlsCipherSuite & -723354L);
		}
		// If the cipher engine factory reports no support for this argument pair, a further fixed
		// group of flags is cleared.
		if (!CipherEngineFactory.IsSupported(16, 16))
		{
			tlsCipherSuite &= (TlsCipherSuite)(-4499201580859393L);
		}
		if (!FeatureFlags2.FipsOnly)
		{
			return tlsCipherSuite;
		}
		// In FIPS-only mode without AES, only the 3DES suites can remain, and only those that are
		// still set at this point.
		if (!SymmetricCryptoSettings.IsSupported(SymmetricKeyAlgorithmId.AES))
		{
			return tlsCipherSuite & (TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA);
		}
		// FIPS-only mode with AES keeps the intersection with this fixed list. DH_anon suites
		// appear here but are not in the default CipherSuites, so they survive only if they were
		// added explicitly.
		return tlsCipherSuite & (TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DH_anon_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DH_anon_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DH_anon_WITH_AES_128_CBC_SHA | TlsCipherSuite.DH_anon_WITH_AES_256_CBC_SHA);
	}

	public bool PreferTaskBasedCore
	{
		get
		{
			return this.preferTaskBasedCore;
		}
		set
		{
			this.EnsureWritable();
			this.preferTaskBasedCore = value;
		}
	}

	public TlsCipherSuite CipherSuites
	{
		get
		{
			return this.cipherSuites;
		}
		set
		{
			this.EnsureWritable();
			this.cipherSuites = value;
		}
	}

	public TlsEllipticCurve EllipticCurves
	{
		get
		{
			return this.ellipticCurves;
		}
		set
		{
			this.EnsureWritable();
			this.ellipticCurves = value;
		}
	}

	/// <summary>
	/// Validates every item before touching any state, so a bad item leaves the previous
	/// configuration intact. An empty array is accepted, but it makes GetResolvedItems throw at
	/// handshake time.
	/// </summary>
	public void SetConfiguredItems(params CipherSuiteName[] items)
	{
		if (items == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(6468));
		}
		List<SignatureScheme> list = new List<SignatureScheme>(items.Length);
		for (int i = 0; i < items.Length; i++)
		{
			CipherSuiteName item = items[i];
			if (item == null)
			{
				// The index in the message is the position of the null item; for example, items
				// [A, null] report index 1.
				throw new ArgumentException(StringUtilities.Format(StringLookup.GetString(6524), new object[] { i }), StringLookup.GetString(6468));
			}
			Option<SignatureScheme> option = item.GetCipherCode();
			if (option.IsNone)
			{
				throw new ArgumentException(StringUtilities.Format(StringLookup.GetString(6405), new object[] { item }), StringLookup.GetString(6468));
			}
			SignatureScheme scheme = option.GetValue();
			// Duplicates are detected by the resolved scheme, not by the item, so two distinct
			// items that resolve to the same scheme are also rejected.
			if (list.Contains(scheme))
			{
				throw new ArgumentException(StringUtilities.Format(StringLookup.GetString(6437), new object[] { item }), StringLookup.GetString(6468));
			}
			list.Add(scheme);
		}
		// Runs after validation, so on a frozen instance invalid input raises ArgumentException
		// rather than InvalidOperationException.
		this.EnsureWritable();
		// Stores a copy, so later changes to the caller's array cannot desynchronize it from
		// resolvedItems.
		this.configuredItems = (CipherSuiteName[])items.Clone();
		this.resolvedItems = list.ToArray();
	}

	/// <summary>
	/// Returns a copy so callers cannot change the stored list behind SetConfiguredItems.
	/// </summary>
	public IEnumerable<CipherSuiteName> GetConfiguredItems()
	{
		return (CipherSuiteName[])this.configuredItems.Clone();
	}

	/// <summary>
	/// Turns an empty configuration into a fatal HandshakeFailure TlsException. The returned array
	/// is the stored one itself, shared with any clones.
	/// </summary>
	internal SignatureScheme[] GetResolvedItems()
	{
		SignatureScheme[] array = this.resolvedItems;
		if (array == null || array.Length == 0)
		{
			throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(4863), null);
		}
		return array;
	}

	internal SecurityFlags ExtensionSet
	{
		get
		{
			return this.extensionSet;
		}
		set
		{
			this.EnsureWritable();
			this.extensionSet = value;
		}
	}

	internal CertificateFlags KeyExchangeMode
	{
		get
		{
			return this.keyExchangeMode;
		}
		set
		{
			this.EnsureWritable();
			this.keyExchangeMode = value;
		}
	}

	/// <summary>
	/// Returns a copy of cipherSuiteList; with the default empty list this is a new empty array.
	/// </summary>
	public ICollection<TlsCipherSuite> GetCipherSuites()
	{
		return (TlsCipherSuite[])this.cipherSuiteList.Clone();
	}

	public void SetCipherSuites(params TlsCipherSuite[] suites)
	{
		if (suites == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(6599));
		}
		this.cipherSuiteList = suites;
	}

	public string ServerName
	{
		get
		{
			return this.serverName;
		}
		set
		{
			this.EnsureWritable();
			this.serverName = value;
		}
	}

	public ICertificateVerifier CertificateVerifier
	{
		get
		{
			return this.certificateVerifier;
		}
		set
		{
			this.EnsureWritable();
			// Null is replaced with StandardValidation; together with the field initializer this
			// means the getter does not return null.
			if (value == null)
			{
				value = CertificateValidation.StandardValidation;
			}
			this.certificateVerifier = value;
		}
	}

	public CertificateChain ClientCertificateChain
	{
		get
		{
			return this.clientCertificateChain;
		}
		set
		{
			this.EnsureWritable();
			this.clientCertificateChain = value;
		}
	}

	public ICertificateRequestHandler CertificateRequestHandler
	{
		get
		{
			return this.certificateRequestHandler;
		}
		set
		{
			this.EnsureWritable();
			// Null means "no handler" and is replaced with NoRequest, so code reading the property
			// can call it without a null check.
			if (value == null)
			{
				value = CertificateRequestHandlers.NoRequest;
			}
			this.certificateRequestHandler = value;
		}
	}

	/// <summary>
	/// Marked obsolete with error set to true, so code that references it fails to compile. The
	/// backing field remains reachable through Session and Clone.
	/// </summary>
	[Obsolete("SessionID property has been deprecated and will be removed. Use the Session property instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public string SessionId
	{
		get
		{
			return this.sessionId;
		}
		set
		{
			this.EnsureWritable();
			this.sessionId = value;
		}
	}

	/// <summary>
	/// An explicitly set session takes precedence. Otherwise the legacy sessionId is resolved
	/// through TlsSession.GetSession on every read, and null results when neither is set.
	/// </summary>
	public TlsSession Session
	{
		get
		{
			if (this.session != null)
			{
				return this.session;
			}
			if (this.sessionId != null)
			{
				return TlsSession.GetSession(this.sessionId);
			}
			return null;
		}
		set
		{
			this.EnsureWritable();
			this.session = value;
		}
	}

	public DistinguishedName[] AcceptableCertificateAuthorities
	{
		get
		{
			return this.acceptableCertificateAuthorities;
		}
		set
		{
			this.EnsureWritable();
			this.acceptableCertificateAuthorities = value;
		}
	}

	public CertificateSelector CertificateSelector
	{
		get
		{
			return this.certificateSelector;
		}
		set
		{
			this.EnsureWritable();
			this.certificateSelector = value;
		}
	}

	public DiffieHellmanParameters DiffieHellmanGroup
	{
		get
		{
			return this.diffieHellmanGroup;
		}
		set
		{
			this.EnsureWritable();
			this.diffieHellmanGroup = value;
		}
	}

	public int MinimumDiffieHellmanKeySize
	{
		get
		{
			return this.minimumDiffieHellmanKeySize;
		}
		set
		{
			// Accepts 512 to 16384 inclusive; for example, 511 and 16385 throw, while 512 and
			// 16384 are stored.
			if (value < 512 || value > 16384)
			{
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(8296));
			}
			this.minimumDiffieHellmanKeySize = value;
		}
	}

	public System.Security.Cryptography.RSAParameters RsaKeyParameters
	{
		get
		{
			return this.rsaKeyParameters;
		}
		set
		{
			this.EnsureWritable();
			this.rsaKeyParameters = value;
		}
	}

	/// <summary>
	/// Null is stored as the shared empty array; any other input is copied, so the caller may reuse
	/// its array.
	/// </summary>
	public void SetApplicationProtocols(params string[] protocols)
	{
		this.EnsureWritable();
		this.applicationProtocols = (string[])((protocols == null) ? EmptyStrings : protocols.Clone());
	}

	public string[] GetApplicationProtocols()
	{
		// The empty case returns the shared empty array instead of cloning; non-empty lists are
		// returned as copies.
		return (string[])((this.applicationProtocols.Length == 0) ? EmptyStrings : this.applicationProtocols.Clone());
	}

	internal bool UseLegacyHandshake
	{
		get
		{
			return this.useLegacyHandshake;
		}
		set
		{
			this.useLegacyHandshake = value;
		}
	}

	/// <summary>
	/// Maps a curve id to its TlsEllipticCurve flag, OID and name strings, key length in bytes, and
	/// whether it is a Weierstrass curve from the NIST set. Every out parameter is assigned on
	/// every path, including the false return for unknown ids.
	/// </summary>
	internal bool TryGetCurveParameters(ErrorSubcode curveId, out TlsEllipticCurve curve, out string oid, out string curveName, out int keyLength, out bool isWeierstrass, out bool isNist)
	{
		// Set false up front so only the three NIST cases need to set it.
		isNist = false;
		switch (curveId)
		{
		case ErrorSubcode.Secp256r1:
			curve = TlsEllipticCurve.NistP256;
			oid = StringLookup.GetString(20762);
			curveName = StringLookup.GetString(6592);
			keyLength = 32;
			isWeierstrass = true;
			isNist = true;
			return true;
		case ErrorSubcode.Secp384r1:
			curve = TlsEllipticCurve.NistP384;
			oid = StringLookup.GetString(20742);
			keyLength = 48;
			curveName = StringLookup.GetString(6639);
			isWeierstrass = true;
			isNist = true;
			return true;
		case ErrorSubcode.Secp521r1:
			curve = TlsEllipticCurve.NistP521;
			oid = StringLookup.GetString(20793);
			// 66 bytes because a 521-bit value needs ceil(521 / 8) = 66 bytes.
			keyLength = 66;
			curveName = StringLookup.GetString(6558);
			isWeierstrass = true;
			isNist = true;
			return true;
		case ErrorSubcode.BrainpoolP256r1:
			curve = TlsEllipticCurve.BrainpoolP256R1;
			oid = StringLookup.GetString(6541);
			curveName = StringLookup.GetString(6584);
			keyLength = 32;
			isWeierstrass = true;
			return true;
		case ErrorSubcode.BrainpoolP384r1:
			curve = TlsEllipticCurve.BrainpoolP384R1;
			oid = StringLookup.GetString(6751);
			keyLength = 48;
			curveName = StringLookup.GetString(6729);
			isWeierstrass = true;
			return true;
		case ErrorSubcode.BrainpoolP512r1:
			curve = TlsEllipticCurve.BrainpoolP512R1;
			oid = StringLookup.GetString(6768);
			keyLength = 64;
			curveName = StringLookup.GetString(6682);
			isWeierstrass = true;
			return true;
		case ErrorSubcode.X25519:
			curve = TlsEllipticCurve.Curve25519;
			oid = StringLookup.GetString(6657);
			keyLength = 32;
			curveName = StringLookup.GetString(6710);
			isWeierstrass = false;
			return true;
		default:
			curve = TlsEllipticCurve.None;
			oid = null;
			keyLength = 0;
			curveName = null;
			isWeierstrass = false;
			return false;
		}
	}

	/// <summary>
	/// Only a Supported verdict counts here; Conditional is treated as unavailable, unlike in
	/// IsCurveSupported.
	/// </summary>
	internal bool IsAlgorithmAvailable(AsymmetricKeyAlgorithmId algorithm, string parameter)
	{
		return DiffieHellmanHelper.GetKeyCompliance(algorithm, parameter, 0) == SeekOrigin3.Supported;
	}

	/// <summary>
	/// Returns true only if the curve is known, enabled in EllipticCurves, and usable for ECDH
	/// according to the compliance check and the operating system.
	/// </summary>
	internal bool IsCurveSupported(ErrorSubcode curveId, TlsProtocol protocol)
	{
		TlsEllipticCurve curve;
		string oid;
		string curveName;
		int keyLength;
		bool isWeierstrass;
		bool isNist;
		if (!this.TryGetCurveParameters(curveId, out curve, out oid, out curveName, out keyLength, out isWeierstrass, out isNist))
		{
			return false;
		}
		// Requires the curve's flag bits to be fully contained in the enabled set.
		if ((curve & this.EllipticCurves) != curve)
		{
			return false;
		}
		switch (DiffieHellmanHelper.GetKeyCompliance(AsymmetricKeyAlgorithmId.ECDH, oid, 0))
		{
		case SeekOrigin3.Supported:
			return true;
		// Conditional support depends on the OS: non-Windows-NT platforms fail, versions 6.1 and
		// above pass, and older versions pass only when the protocol is not TLS12.
		case SeekOrigin3.Conditional:
		{
			OperatingSystem operatingSystem = Environment.OSVersion;
			if (operatingSystem.Platform != PlatformID.Win32NT)
			{
				return false;
			}
			System.Version osVersion = Environment.OSVersion.Version;
			if (osVersion.Major > 6)
			{
				return true;
			}
			if (osVersion.Major == 6 && osVersion.Minor >= 1)
			{
				return true;
			}
			// For example, OS version 6.0 returns false for TLS12 but true for other protocols.
			return protocol != TlsProtocol.TLS12;
		}
		default:
			return false;
		}
	}

	/// <summary>
	/// Recognizes a single property name, which reads and writes Flags.Stopped rather than a field
	/// of this instance. Any other name, including null, throws InvalidOperationException.
	/// </summary>
	void IPropertyStore.SetProperty(string name, object value)
	{
		if (name != null && name == StringLookup.GetString(6698))
		{
			// The unboxing cast throws when value is not a boxed bool, including when it is null.
			Flags.Stopped = (bool)value;
			return;
		}
		throw new InvalidOperationException(StringLookup.GetString(31491));
	}

	object IPropertyStore.GetProperty(string name)
	{
		if (name != null && name == StringLookup.GetString(6698))
		{
			return Flags.Stopped;
		}
		throw new InvalidOperationException(StringLookup.GetString(31491));
	}

	/// <summary>
	/// The default allows any version. GetEffectiveVersion narrows it in FIPS-only mode.
	/// </summary>
	private TlsVersion version = TlsVersion.Any;

	private KeyUsage handshakeMode = KeyUsage.Client;

	/// <summary>
	/// The default set covers RSA, DHE and ECDHE suites with 3DES, AES-CBC and AES-GCM. It has no
	/// DH_anon suites.
	/// </summary>
	private TlsCipherSuite cipherSuites = TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384;

	private SecurityFlags extensionSet = SecurityFlags.All;

	private CertificateFlags keyExchangeMode = CertificateFlags.All;

	/// <summary>
	/// Starts as an empty array, so GetCipherSuites can clone it without a null check.
	/// </summary>
	private TlsCipherSuite[] cipherSuiteList = new TlsCipherSuite[0];

	private TlsEllipticCurve ellipticCurves = TlsEllipticCurve.All;

	private ICertificateVerifier certificateVerifier = CertificateValidation.StandardValidation;

	private ICertificateRequestHandler certificateRequestHandler = CertificateRequestHandlers.NoRequest;

	/// <summary>
	/// The default lies inside the 512 to 16384 range enforced by MinimumDiffieHellmanKeySize.
	/// </summary>
	private int minimumDiffieHellmanKeySize = 1024;

	private string[] applicationProtocols = EmptyStrings;

	/// <summary>
	/// A single shared empty array; it has no elements to change, so it is returned from the getter
	/// without cloning.
	/// </summary>
	private static readonly string[] EmptyStrings = new string[0];
}
