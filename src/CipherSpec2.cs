/*
 * Holds a validated pair of codes plus a mode, with value equality and readable formatting.
 * SpecReader and SpecWriter move its two codes to and from two bytes.
 */
using System;

internal class CipherSpec2 : IEquatable<CipherSpec2>
{
	public const int SecondaryMode = 2;

	private TlsAlertLevel _first;
	private AlertCode _second;
	private AlertLevel3 _mode;

	public CipherSpec2(TlsAlertLevel first, AlertCode second)
		: this(first, second, AlertLevel3.Primary)
	{
	}

	public CipherSpec2(TlsAlertLevel first, AlertCode second, AlertLevel3 mode)
	{
		TlsValues.ValidateHeartbeatMessageType(first);
		TlsValues.ValidateAlertDescription(second);
		// Mode zero is rejected; the two-argument constructor supplies Primary.
		if (mode == 0)
			throw new ArgumentException(StringLookup.GetString(58701));

		First = first;
		Second = second;
		Mode = mode;
	}

	public TlsAlertLevel First
	{
		get { return _first; }
		private set { _first = value; }
	}

	public AlertCode Second
	{
		get { return _second; }
		private set { _second = value; }
	}

	public AlertLevel3 Mode
	{
		get { return _mode; }
		private set { _mode = value; }
	}

	public bool IsSecondaryMode() => Mode == AlertLevel3.Secondary;

	public bool IsPrimaryMode() => Mode == AlertLevel3.Primary;

	public bool Equals(CipherSpec2 other)
	{
		if (ReferenceEquals(null, other)) return false;
		if (ReferenceEquals(this, other)) return true;
		return First == other.First && Second == other.Second && Mode == other.Mode;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		if (ReferenceEquals(this, obj)) return true;
		// The exact runtime type must match, so a derived instance never equals a base one through
		// this overload.
		return obj.GetType() == GetType() && Equals((CipherSpec2) obj);
	}

	/// <summary>
	/// Multiplication binds before XOR: for First 2, Second 10 and Mode 1 the hash is 794 ^ 10 ^ 1
	/// = 785.
	/// </summary>
	public override int GetHashCode() => (byte) First * 397 ^ (byte) Second ^ (int) Mode;

	public string SecondDescription() => TlsValues.GetAlertDescriptionText(Second);

	public override string ToString()
	{
		// Arguments go in the order Second's description, First's name, Mode's name.
		return StringUtilities.Format(StringLookup.GetString(58689),
			TlsValues.GetAlertDescriptionText(Second),
			TlsValues.GetHeartbeatMessageTypeName(First),
			TlsValues.GetAlertLevelName(Mode));
	}
}
