/*
 * Holds the options for one TLS 1.3 negotiation: three lists fixed at construction, plus settable
 * flags and optional handlers with defaults. The constructor rejects null lists, filters the group
 * list when Flags allows it, then gives every other field its default. Each property calls
 * CheckDisposed first, so any access after Dispose reaches ExceptionHelpers.ThrowDisposed. Dispose
 * releases the CertificateIdentity in MessageHandlers, if there is one, at most once.
 */
using System;
using System.Linq;

/// <summary>
/// Holds the settings and state of a TLS 1.3 handshake negotiation.
/// </summary>
internal class HandshakeState : IDisposable
{
	/// <summary>
	/// Set once by Dispose and never cleared; CheckDisposed reads it on every property access.
	/// </summary>
	private bool disposed;
	private HostName session;
	private Segment<NamedGroup> supportedVersions;
	private Option<CertificateIdentity> messageHandlers;
	private readonly Segment<SignatureScheme> cipherSuites;
	private readonly Segment<ExtensionType2> supportedGroups;
	private readonly Segment<CipherSuite> signatureSchemes;
	private bool sendEarlyData;
	private bool allowResumption;
	private bool requireCookie;
	private bool useLegacyMode;
	private Option<TlsSettings> postHandshakeHandlers;
	private Segment<SessionTicket> pskIdentities;
	private Segment<ByteFlag> pskBinders;

	/// <summary>
	/// The three lists become the fixed negotiation lists; CipherSuites, SupportedGroups and
	/// SignatureSchemes have no setters, so they cannot change after this constructor.
	/// </summary>
	public HandshakeState(Segment<SignatureScheme> cipherSuites, Segment<ExtensionType2> supportedGroups, Segment<CipherSuite> signatureSchemes)
	{
		if (cipherSuites.IsNull)
			throw new ArgumentException(StringLookup.GetString(54700), StringLookup.GetString(54864));
		if (supportedGroups.IsNull)
			throw new ArgumentException(StringLookup.GetString(54700), StringLookup.GetString(60566));
		if (signatureSchemes.IsNull)
			throw new ArgumentException(StringLookup.GetString(54700), StringLookup.GetString(54851));

		this.cipherSuites = cipherSuites;
		this.supportedGroups = supportedGroups;
		// When filtering is active, supportedGroups is narrowed to supported entries, and an empty
		// result fails construction instead of producing a state that cannot negotiate.
		if (!Flags.Disabled)
		{
			// ToArray copies the filtered entries into a new array, so the stored segment no
			// longer points at the caller's storage.
			this.supportedGroups = (Segment<ExtensionType2>)KeyExchangeGroups.WhereSupported(supportedGroups).ToArray();
			if (this.supportedGroups.Count == 0)
				throw new ArgumentException(StringLookup.GetString(54895));
		}

		this.signatureSchemes = signatureSchemes;
		// By default Tls13 is listed ahead of Tls12.
		supportedVersions = (Segment<NamedGroup>)new[] { NamedGroup.Tls13, NamedGroup.Tls12 };
		sendEarlyData = false;
		messageHandlers = Option<CertificateIdentity>.Empty;
		allowResumption = true;
		requireCookie = false;
		// The global flag is read once here; a later change to Flags.Started does not reach this
		// field.
		useLegacyMode = Flags.Started;
		postHandshakeHandlers = Option<TlsSettings>.Empty;
		// PSK identities start empty, while the binder flags default to both PSK key-exchange
		// modes.
		pskIdentities = Segment<SessionTicket>.Empty;
		pskBinders = (Segment<ByteFlag>)new[] { ByteFlag.PskKeyExchange, ByteFlag.PskDheKeyExchange };
		disposed = false;
	}

	public HostName Session
	{
		get
		{
			CheckDisposed();
			return session;
		}
		set
		{
			CheckDisposed();
			session = value;
		}
	}

	public Segment<NamedGroup> SupportedVersions
	{
		get
		{
			CheckDisposed();
			return supportedVersions;
		}
		set
		{
			CheckDisposed();
			supportedVersions = value;
		}
	}

	public Option<CertificateIdentity> MessageHandlers
	{
		get
		{
			CheckDisposed();
			return messageHandlers;
		}
		set
		{
			CheckDisposed();
			messageHandlers = value;
		}
	}

	public Option<TlsSettings> PostHandshakeHandlers
	{
		get
		{
			CheckDisposed();
			return postHandshakeHandlers;
		}
		set
		{
			CheckDisposed();
			postHandshakeHandlers = value;
		}
	}

	public Segment<SignatureScheme> CipherSuites
	{
		get
		{
			CheckDisposed();
			return cipherSuites;
		}
	}

	public Segment<ExtensionType2> SupportedGroups
	{
		get
		{
			CheckDisposed();
			return supportedGroups;
		}
	}

	public Segment<CipherSuite> SignatureSchemes
	{
		get
		{
			CheckDisposed();
			return signatureSchemes;
		}
	}

	public bool SendEarlyData
	{
		get
		{
			CheckDisposed();
			return sendEarlyData;
		}
		set
		{
			CheckDisposed();
			sendEarlyData = value;
		}
	}

	public bool AllowResumption
	{
		get
		{
			CheckDisposed();
			return allowResumption;
		}
		set
		{
			CheckDisposed();
			allowResumption = value;
		}
	}

	public bool RequireCookie
	{
		get
		{
			CheckDisposed();
			return requireCookie;
		}
		set
		{
			CheckDisposed();
			requireCookie = value;
		}
	}

	public bool UseLegacyMode
	{
		get
		{
			CheckDisposed();
			return useLegacyMode;
		}
		set
		{
			CheckDisposed();
			useLegacyMode = value;
		}
	}

	public Segment<SessionTicket> PskIdentities
	{
		get
		{
			CheckDisposed();
			return pskIdentities;
		}
		set
		{
			CheckDisposed();
			pskIdentities = value;
		}
	}

	public Segment<ByteFlag> PskBinders
	{
		get
		{
			CheckDisposed();
			return pskBinders;
		}
		set
		{
			CheckDisposed();
			pskBinders = value;
		}
	}

	public void Dispose()
	{
		// Returning early makes repeated Dispose calls harmless, so the held identity is released
		// at most once.
		if (disposed)
			return;

		// Dispose(true) must run before disposed is set, because it reads MessageHandlers, whose
		// getter calls CheckDisposed and would hit ThrowDisposed once the flag is true.
		Dispose(true);
		disposed = true;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Only a present CertificateIdentity is disposed; an empty option takes the no-op
			// branch.
			MessageHandlers.Switch(identity => identity.Dispose(), () => { });
		}
	}

	/// <summary>
	/// Passes the runtime type, so a derived class is the type named in the disposal error.
	/// </summary>
	protected virtual void CheckDisposed()
	{
		if (disposed)
			ExceptionHelpers.ThrowDisposed(GetType());
	}
}
