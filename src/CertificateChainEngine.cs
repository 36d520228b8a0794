/*
 * Defines certificate validators that build and check certificate chains, with logging.
 * CertificateValidator holds a process-wide default slot; when it is empty, GetCurrentOrDefault
 * falls back to Standard, a shared non-strict SystemCertificateValidator.
 * SystemCertificateValidator builds chains with CertificateChain.Build on the default engine and
 * checks them with ValidateChain. The base class's log helpers record each step before and after
 * the work. Extra certificates given as a sequence are wrapped in a temporary CertificateStore
 * that exists only while the chain is built.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

internal abstract class CertificateValidator
{
	private readonly ScopedLogWriter _log;
	/// <summary>
	/// Null until SetDefault is called. GetDefault returns the slot as it is, while
	/// GetCurrentOrDefault substitutes Standard for null.
	/// </summary>
	private static CertificateValidator _default;

	public abstract ValidationResult Validate(CertificateChain chain, ValidationParameters parameters);
	public abstract CertificateChain BuildChain(Certificate certificate, IEnumerable<Certificate> extraCertificates);

	internal ScopedLogWriter LogSource
	{
		get
		{
			return _log;
		}
	}

	public virtual ILogWriter LogWriter
	{
		get
		{
			return _log.Inner;
		}
		set
		{
			_log.Inner = value;
		}
	}

	public CertificateValidator()
	{
		Type type = GetType();
		// Both SystemCertificateValidator instances log under the base type. Any other subclass
		// logs under its own type.
		if (type == typeof(SystemCertificateValidator))
			type = typeof(CertificateValidator);

		_log = new ScopedLogWriter(type, null, null);
	}

	public CertificateChain BuildChain(Certificate certificate)
	{
		// The cast selects the sequence overload, not the store overload; null means there are no
		// extra certificates.
		return BuildChain(certificate, (IEnumerable<Certificate>)null);
	}

	internal virtual CertificateChain BuildChain(Certificate certificate, CertificateStore store)
	{
		// A non-null store contributes all its certificates unfiltered; a null store becomes a
		// null sequence. SystemCertificateValidator overrides this method.
		return BuildChain(certificate, (IEnumerable<Certificate>)(store != null ? store.FindAll(CertificateFindOptions.None) : null));
	}

	public abstract void Import(Certificate certificate, PrivateKeyInfo privateKey, PrivateKeyContext context);

	public static CertificateValidator GetDefault()
	{
		return _default;
	}

	internal static CertificateValidator GetCurrentOrDefault()
	{
		// Unlike GetDefault, this never returns null, because Standard returns a statically
		// initialized instance.
		return _default ?? Standard;
	}

	public static void SetDefault(CertificateValidator validator)
	{
		_default = validator;
	}

	public static CertificateValidator Standard
	{
		get
		{
			return SystemCertificateValidator.GetStandard();
		}
	}

	public static CertificateValidator Strict
	{
		get
		{
			return SystemCertificateValidator.GetStrict();
		}
	}

	internal void LogMessage(LogLevel level, string format, params object[] args)
	{
		LoggerExtensions.LogFormat(_log, level, StringLookup.GetString(95516), format, args);
	}

	internal void LogCertificate(Certificate certificate)
	{
		LogMessage(LogLevel.Debug, StringLookup.GetString(95511), certificate.GetLogDescription());
	}

	internal void LogChainBuilt(Certificate certificate, CertificateChain chain)
	{
		// Records the leaf, the number of certificates in the chain and whether a root was
		// reached.
		LogMessage(LogLevel.Debug, StringLookup.GetString(95531), certificate.GetLogDescription(), chain.Count, chain.RootCertificate != null);
	}

	internal void LogChainValidating(CertificateChain chain)
	{
		// A chain without a leaf is logged with a fixed placeholder text instead of a certificate
		// description.
		LogMessage(LogLevel.Debug, StringLookup.GetString(95717), chain.LeafCertificate == null ? StringLookup.GetString(95671) : chain.LeafCertificate.GetLogDescription());
	}

	internal void LogValidationResult(CertificateChain chain, ValidationResult validationResult)
	{
		LogMessage(LogLevel.Debug, StringLookup.GetString(95657), chain.LeafCertificate == null ? StringLookup.GetString(95671) : chain.LeafCertificate.GetLogDescription(), validationResult.Valid, validationResult.Status, validationResult.NativeErrorCode);
	}
}

/// <summary>
/// Certificate chain validation request.
/// </summary>
internal class ValidationParameters
{
	private ValidationOptions _options;
	private RevocationCheckMode _mode;
	private string _hostName;

	/// <summary>
	/// Gets or sets the validation options.
	/// </summary>
	/// <value>
	/// The validation options.
	/// </value>
	public ValidationOptions Options
	{
		get { return _options; }
		set { _options = value; }
	}

	/// <summary>
	/// Gets or sets the mode.
	/// </summary>
	internal RevocationCheckMode Mode
	{
		get { return _mode; }
		set { _mode = value; }
	}

	/// <summary>
	/// Gets or sets the host name.
	/// </summary>
	/// <value>
	/// The host name.
	/// </value>
	public string HostName
	{
		get { return _hostName; }
		set { _hostName = value; }
	}

	internal ValidationParameters(ValidationOptions options, string hostnameOrEmail, RevocationCheckMode mode)
	{
		Options = options;
		HostName = hostnameOrEmail;
		Mode = mode;
	}

	/// <summary>
	/// Initializes a new instance.
	/// </summary>
	public ValidationParameters()
		: this(ValidationOptions.None, null, RevocationCheckMode.Offline)
	{
	}
}

internal class PrivateKeyContext
{
	public PrivateKeyContext()
	{
	}
}

internal sealed class SystemCertificateValidator : CertificateValidator
{
	/// <summary>
	/// Only the key import calls receive this flag; chain building and validation ignore it.
	/// </summary>
	private readonly bool _strict;

	public static CertificateValidator GetStandard()
	{
		return StandardInstance;
	}

	public static CertificateValidator GetStrict()
	{
		return StrictInstance;
	}

	private SystemCertificateValidator(bool strict)
	{
		_strict = strict;
	}

	public override void Import(Certificate certificate, PrivateKeyInfo privateKey, PrivateKeyContext context)
	{
		// Import tries managed import first when the feature flag is on, then CSP parameters when
		// a runtime type is available, and throws a CryptographicException otherwise.
		if (FeatureFlags.ManagedKeyImport)
		{
			CertificateKeys.ImportPrivateKey(certificate, privateKey, _strict);
			return;
		}

		if (CoreUtilities.HasRuntimeType)
		{
			AsymmetricKeyAdapter.BuildCspParameters(privateKey, certificate.GetKeyContainerName(), _strict);
			return;
		}

		throw new CryptographicException(StringLookup.GetString(93862));
	}

	public override CertificateChain BuildChain(Certificate certificate, IEnumerable<Certificate> extraCertificates)
	{
		if (certificate == null)
			throw new ArgumentNullException(StringLookup.GetString(8521));

		// With no extra certificates, no store is created and the store overload receives null.
		if (extraCertificates == null)
			return BuildChain(certificate, (CertificateStore)null);

		// The temporary store is disposed as soon as the store overload returns.
		using (var store = new CertificateStore(extraCertificates))
		{
			return BuildChain(certificate, store);
		}
	}

	internal override CertificateChain BuildChain(Certificate certificate, CertificateStore extraCertificates)
	{
		if (certificate == null)
			throw new ArgumentNullException(StringLookup.GetString(8521));

		LogCertificate(certificate);

		CertificateChain chain = CertificateChain.Build(certificate, extraCertificates, CertificateChain.GetDefaultEngine());

		// On a browser host, a chain with no root is built again with the current-user engine. The
		// new chain replaces it only if it is strictly longer: a one-certificate chain loses to a
		// three-certificate user chain, but equal lengths keep the default-engine result.
		if (CoreUtilities.IsBrowserHost && chain.RootCertificate == null)
		{
			var userChain = CertificateChain.Build(certificate, extraCertificates, CertificateChainEngine.CurrentUser);
			if (userChain.Count > chain.Count)
				chain = userChain;
		}

		LogChainBuilt(certificate, chain);

		return chain;
	}

	public override ValidationResult Validate(CertificateChain chain, ValidationParameters parameters)
	{
		if (chain == null)
			throw new ArgumentNullException(StringLookup.GetString(57453));

		LogChainValidating(chain);

		// Null parameters mean no options and a null host name. Only Options and HostName are
		// passed on to ValidateChain.
		ValidationOptions options = parameters != null ? parameters.Options : ValidationOptions.None;

		ValidationResult result = chain.ValidateChain(parameters != null ? parameters.HostName : null, options, CertificateChain.GetDefaultEngine());

		LogValidationResult(chain, result);

		return result;
	}

	/// <summary>
	/// Created once at type initialization, so Standard and Strict return the same object on every
	/// call.
	/// </summary>
	private static readonly CertificateValidator StandardInstance = new SystemCertificateValidator(false);
	private static readonly CertificateValidator StrictInstance = new SystemCertificateValidator(true);
}
