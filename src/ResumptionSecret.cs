/*
 * Pairs a Secret with a declared length that must equal the secret's byte count, and marks the
 * instance valid only once all checks pass. A default instance is invalid, so converting it to
 * Secret or to a segment throws through Validate. Equals and GetHashCode still work on its default
 * fields.
 */
using System;

internal struct ResumptionSecret : IEquatable<ResumptionSecret> {
  [FieldOnly] private Secret secret;
  [FieldOnly] private NonNegativeCount length;
  [FieldOnly] private bool isValid;
  public ResumptionSecret(Secret secret, NonNegativeCount length) {
    secret.Validate();
    length.ThrowIfNoValue();
    this.secret = secret;
    this.length = length;
    // For example, a length of 48 with a 32-byte secret throws ArgumentException before isValid is
    // set.
    if (secret.Bytes.Count != (int) length) {
      throw new ArgumentException(StringLookup.GetString(53406));
    }
    this.isValid = true;
  }

  public bool IsValid {
    get {
      return this.isValid;
    }

  }

  public void Validate() {
    if (!this.IsValid) {
      ExceptionHelpers.ThrowInvalidType<ResumptionSecret>();
    }
  }

  public Segment<byte> SecretBytes {
    get {
      return this.secret.Bytes;
    }

  }

  public NonNegativeCount Length {
    get {
      return this.length;
    }

  }

  public bool Equals(ResumptionSecret other) {
    // Both the secret bytes and the length must match; isValid is not compared.
    return this.secret.Equals(other.secret) && this.length.Equals(other.length);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is ResumptionSecret) {
      return this.Equals((ResumptionSecret) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    return this.secret.GetHashCode() * 397 ^ this.length.GetHashCode();
  }

  public override string ToString() {
    return StringUtilities.Format(StringLookup.GetString(53845), this.length, this.secret);
  }

  public static implicit operator Secret(ResumptionSecret resumptionSecret) {
    resumptionSecret.Validate();
    return resumptionSecret.secret;
  }

  public static implicit operator Segment<byte>(ResumptionSecret resumptionSecret) {
    resumptionSecret.Validate();
    return resumptionSecret.SecretBytes;
  }
}
