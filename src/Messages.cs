/*
 * Defines two value types that pair a byte segment with a length descriptor and accept them only
 * when the lengths match, plus a holder for two optional certificate chains. Each struct marks
 * itself valid only in its constructor, so a default instance reports IsValid as false and throws
 * when implicitly converted to Segment<byte>. CertificateChainPair replaces null options with
 * Empty, so its chains are never null.
 */
using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

#region ValidatedKeyBlob

internal struct ValidatedKeyBlob : IEquatable<ValidatedKeyBlob>
{
	#region Constructor

	/// <summary>
	/// Rejects content whose byte count differs from involvedAlgorithms.Value; for example, 16
	/// bytes with a count of 32 throws.
	/// </summary>
	public ValidatedKeyBlob(Segment<byte> content, PositiveCount involvedAlgorithms)
	{
		if (content.Count != involvedAlgorithms.Value)
			throw new ArgumentException(StringLookup.GetString(57894));
		this.content = content;
		this.involvedAlgorithms = involvedAlgorithms;
		this.isValid = true;
	}

	#endregion

	#region Members

	[FieldOnly] private Segment<byte> content;

	[FieldOnly] private readonly PositiveCount involvedAlgorithms;

	/// <summary>
	/// Stays false in default(ValidatedKeyBlob), which is how EnsureValid tells constructed
	/// instances from default ones.
	/// </summary>
	[FieldOnly] private bool isValid;

	#endregion

	#region Properties

	public bool IsValid
	{
		get
		{
			return this.isValid;
		}
	}

	public Segment<byte> KeyBytes
	{
		get
		{
			return this.content;
		}
	}

	public PositiveCount KeyInfo
	{
		get
		{
			return this.involvedAlgorithms;
		}
	}

	#endregion

	#region Methods

	public void EnsureValid()
	{
		if (this.IsValid == false)
			ExceptionHelpers.ThrowInvalidType<ValidatedKeyBlob>();
	}

	/// <summary>
	/// Compares content and descriptor only; isValid is not part of equality.
	/// </summary>
	public bool Equals(ValidatedKeyBlob other)
	{
		if (!this.content.Equals(other.content))
			return false;

		return this.involvedAlgorithms.Equals(other.involvedAlgorithms);
	}

	#endregion

	#region Functions

	/// <summary>
	/// Calls EnsureValid, so converting a default instance throws instead of yielding an empty
	/// segment.
	/// </summary>
	public static implicit operator Segment<byte>(ValidatedKeyBlob iv)
	{
		iv.EnsureValid();
		return iv.KeyBytes;
	}

	#endregion

	#region Override eqals + hashcode methods

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;
		return obj is ValidatedKeyBlob al && Equals(al);
	}

	/// <summary>
	/// Multiplying by 397 before the XOR keeps instances whose two field hashes are swapped from
	/// always colliding.
	/// </summary>
	public override int GetHashCode()
	{
		return (this.content.GetHashCode() * 397) ^ this.involvedAlgorithms.GetHashCode();
	}

	#endregion
}
#endregion

#region ValidatedKeyMaterial

internal struct ValidatedKeyMaterial : IEquatable<ValidatedKeyMaterial>
{
	#region Constructor

	/// <summary>
	/// Same rule as ValidatedKeyBlob, but the count is checked against ByteLength.
	/// </summary>
	public ValidatedKeyMaterial(Segment<byte> content, OptionalLength involvedAlgorithms)
	{
		if (content.Count != involvedAlgorithms.ByteLength)
			throw new ArgumentException(StringLookup.GetString(23397));

		this.content = content;
		this.involvedAlgorithms = involvedAlgorithms;
		this.isValid = true;
	}

	#endregion

	#region Members

	[FieldOnly] private Segment<byte> content;

	[FieldOnly] private readonly OptionalLength involvedAlgorithms;

	[FieldOnly] private bool isValid;

	#endregion

	#region Properties

	public bool IsValid
	{
		get
		{
			return this.isValid;
		}
	}

	public Segment<byte> KeyBytes
	{
		get
		{
			return this.content;
		}
	}

	public OptionalLength KeyInfo {
		get
		{
			return this.involvedAlgorithms;
		}
	}

	#endregion

	#region Methods

	public void EnsureValid()
	{
		if (this.IsValid == false)
			ExceptionHelpers.ThrowInvalidType<ValidatedKeyMaterial>();
	}

	public bool Equals(ValidatedKeyMaterial other)
	{
		if (!this.content.Equals(other.content))
			return false;

		return this.involvedAlgorithms.Equals(other.involvedAlgorithms);
	}

	#endregion

	#region Functions

	/// <summary>
	/// Calls EnsureValid, so a default instance throws rather than yielding its empty segment.
	/// </summary>
	public static implicit operator Segment<byte>(ValidatedKeyMaterial key)
	{
		key.EnsureValid();
		return key.KeyBytes;
	}

	#endregion

	#region Override eqals + hashcode methods

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;
		return obj is ValidatedKeyMaterial sa && Equals(sa);
	}

	public override int GetHashCode()
	{
		return (this.content.GetHashCode() * 397) ^ this.involvedAlgorithms.GetHashCode();
	}

	#endregion
}

#endregion

#region Chains

internal class CertificateChainPair
{
	#region Constructor

	/// <summary>
	/// Null options become Empty, and private setters keep both chains fixed after construction.
	/// </summary>
	public CertificateChainPair(Option<CertificateChain> requestedCertificatesChain, Option<CertificateChain> receivedCertificatesChain)
	{
		this.FirstChain = requestedCertificatesChain ?? Option<CertificateChain>.Empty;
		this.SecondChain = receivedCertificatesChain ?? Option<CertificateChain>.Empty;
	}

	#endregion

	#region Members

	private Option<CertificateChain> firstChain;

	private Option<CertificateChain> secondChain;

	#endregion

	#region Properties

	public Option<CertificateChain> FirstChain
	{
		get
		{
			return this.firstChain;
		}
		private set
		{
			this.firstChain = value;
		}
	}

	public Option<CertificateChain> SecondChain
	{
		get
		{
			return this.secondChain;
		}
		private set
		{
			this.secondChain = value;
		}
	}

	#endregion
}

#endregion
