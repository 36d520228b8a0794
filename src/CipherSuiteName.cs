using System;

/// <summary>
/// Represents a TLS 1.3 cipher suite (see <a href="https://tools.ietf.org/html/rfc8446#section-6.2.3.1"/>).
/// </summary>
internal sealed class CipherSuiteName : IComparable, IEquatable<CipherSuiteName>
{
	internal const string Aes128GcmSuiteName = "TLS_AES_128_GCM_SHA256";
	internal const string Aes256GcmSuiteName = "TLS_AES_256_GCM_SHA384";
	internal const string ChaCha20Poly1305SuiteName = "TLS_CHACHA20_POLY1305_SHA256";

	private string _name;

	/// <summary>
	/// Initializes a new instance of the <see cref="CipherSuiteName"/> class from a cipher suite name.
	/// </summary>
	/// <param name="cipherSuiteName">Name of the cipher suite.</param>
	/// <exception cref="ArgumentNullException"><paramref name="cipherSuiteName"/> is <c>null</c>.</exception>
	/// <exception cref="ArgumentException"><paramref name="cipherSuiteName"/> is blank.</exception>
	public CipherSuiteName(string cipherSuiteName)
	{
		// Check parameter
		if (cipherSuiteName == null)
			throw new ArgumentNullException(StringLookup.GetString(58621));
		// A name that is not null but is blank is rejected as an argument error, not a
		// null-argument error.
		if (StringUtilities.IsBlank(cipherSuiteName))
			throw new ArgumentException(StringLookup.GetString(58616), StringLookup.GetString(58621));

		// The name is stored upper-cased, so the case-insensitive Equals and the case-sensitive
		// GetHashCode agree on equal names.
		Name = cipherSuiteName.ToUpperInvariant();
	}

	/// <summary>
	/// Gets the name of a cipher suite as in <a href="https://tools.ietf.org/html/rfc8446#appendix-B.4"/>.
	/// </summary>
	/// <value>The name of the cipher suite.</value>
	public string Name
	{
		get { return _name; }
		private set { _name = value; }
	}

	public static CipherSuiteName Aes128GcmSuite => s_tlsAes128GcmSha256;

	public static CipherSuiteName Aes256GcmSuite => s_tlsAes256GcmSha384;

	public static CipherSuiteName ChaCha20Poly1305Suite => s_tlsChaCha20Poly1305Sha256;

	internal Option<SignatureScheme> GetCipherCode()
	{
		var name = Name;
		// Unknown names yield Empty rather than throwing, so the caller decides whether the suite
		// is unsupported.
		if (name == StringLookup.GetString(58520))
			return (Option<SignatureScheme>)SignatureScheme.Aes128GcmSha256;

		if (name == StringLookup.GetString(58497))
			return (Option<SignatureScheme>)SignatureScheme.Aes256GcmSha384;

		if (name == StringLookup.GetString(58538))
			return (Option<SignatureScheme>)SignatureScheme.ChaCha20Poly1305Sha256;

		return Option<SignatureScheme>.Empty;
	}

	/// <inheritdoc />
	public override int GetHashCode() => Name.GetHashCode();

	/// <inheritdoc />
	public override string ToString() => Name;

	#region Comparison

	/// <inheritdoc />
	public int CompareTo(object obj)
	{
		var cipherSuite = obj as CipherSuiteName;
		// Any non-CipherSuiteName, including null, sorts before this instance. The ordinal
		// comparison matches because names are upper-cased.
		return cipherSuite == null
			? 1
			: string.Compare(Name, cipherSuite.Name, StringComparison.Ordinal);
	}

	#endregion

	#region Equals

	/// <inheritdoc />
	public bool Equals(CipherSuiteName other)
	{
		if (ReferenceEquals(null, other)) return false;
		if (ReferenceEquals(this, other)) return true;
		// Ignoring case is redundant after upper-casing in the constructor, but it keeps equality
		// correct if Name were ever set otherwise.
		return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		if (ReferenceEquals(this, obj)) return true;
		return obj is CipherSuiteName && Equals((CipherSuiteName) obj);
	}

	/// <summary>
	/// Compares two instances of <see cref="CipherSuiteName"/>. Comparison is case insensitive.
	/// </summary>
	public static bool operator ==(CipherSuiteName left, CipherSuiteName right) => Equals(left, right);

	/// <summary>
	/// Compares two instances of <see cref="CipherSuiteName"/>. Comparison is case insensitive.
	/// </summary>
	public static bool operator !=(CipherSuiteName left, CipherSuiteName right) => !Equals(left, right);

	#endregion

	/// <summary>
	/// These fields sit after the members that read them; the static properties are only evaluated
	/// after type initialization, so they never see null.
	/// </summary>
	private static readonly CipherSuiteName s_tlsAes128GcmSha256 = new CipherSuiteName(StringLookup.GetString(58520));
	private static readonly CipherSuiteName s_tlsAes256GcmSha384 = new CipherSuiteName(StringLookup.GetString(58497));
	private static readonly CipherSuiteName s_tlsChaCha20Poly1305Sha256 = new CipherSuiteName(StringLookup.GetString(58538));
}
