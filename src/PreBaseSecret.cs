/*
 * Pairs a Secret with its declared byte length and checks that the two agree. The isValid flag is
 * set only after every constructor check passes, so default(PreBaseSecret) stays invalid and both
 * implicit conversions throw for it through Validate. Create builds a zero-filled secret of the
 * requested length, which always passes the length check.
 */
using System;

internal struct PreBaseSecret : IEquatable<PreBaseSecret> {
  [FieldOnly] private Secret secret;
  [FieldOnly] private NonNegativeCount length;
  [FieldOnly] private bool isValid;
  public PreBaseSecret(Secret secret, NonNegativeCount length) {
    secret.Validate();
    length.ThrowIfNoValue();
    this.secret = secret;
    this.length = length;
    // For example, a length of 32 with a 48-byte secret throws ArgumentException; the check runs
    // after the fields are assigned but before isValid is set.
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
      ExceptionHelpers.ThrowInvalidType<PreBaseSecret>();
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

  public bool Equals(PreBaseSecret other) {
    return this.secret.Equals(other.secret) && this.length.Equals(other.length);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is PreBaseSecret) {
      return this.Equals((PreBaseSecret) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    // Multiplication binds tighter than XOR, so this computes (secret hash * 397) ^ length hash.
    return this.secret.GetHashCode() * 397 ^ this.length.GetHashCode();
  }

  public override string ToString() {
    return StringUtilities.Format(StringLookup.GetString(53642), this.length, this.secret);
  }

  public static implicit operator Secret(PreBaseSecret preBaseSecret) {
    preBaseSecret.Validate();
    return preBaseSecret.secret;
  }

  public static implicit operator Segment<byte>(PreBaseSecret preBaseSecret) {
    preBaseSecret.Validate();
    return preBaseSecret.SecretBytes;
  }

  public static PreBaseSecret Create(NonNegativeCount length) {
    Secret secret = new Secret((Segment<byte>) new byte[(int) length]);
    return new PreBaseSecret(secret, length);
  }
}
