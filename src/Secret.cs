using System;

/// <summary>
/// The base wrapper for secret bytes. It converts to and from PseudoRandomKey and KeyingMaterial,
/// so derived output can feed the next expansion.
/// </summary>
internal struct Secret : IEquatable<Secret> {
  [FieldOnly] private Segment<byte> bytes;
  [FieldOnly] private bool isValid;
  public Secret(Segment<byte> bytes) {
    this = default(Secret);
    // The IsNull check is shared with the other wrappers, so every conversion into Secret applies
    // the same rejection.
    if (bytes.IsNull) {
      throw new ArgumentNullException(StringLookup.GetString(53406));
    }
    this.bytes = bytes;
    this.isValid = true;
  }

  public bool IsValid {
    get {
      return this.isValid;
    }

  }

  public Segment<byte> Bytes {
    get {
      return this.bytes;
    }

  }

  public void Validate() {
    if (!this.IsValid) {
      ExceptionHelpers.ThrowInvalidType<Secret>();
    }
  }

  public bool Equals(Secret other) {
    return this.Bytes.Equals(other.Bytes);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is Secret) {
      return this.Equals((Secret) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    return this.Bytes.GetHashCode();
  }

  public static implicit operator Segment<byte>(Secret secret) {
    secret.Validate();
    return secret.Bytes;
  }

  /// <summary>
  /// Validates before wrapping, so an undefined secret never becomes a PRK.
  /// </summary>
  public static implicit operator PseudoRandomKey(Secret secret) {
    secret.Validate();
    return new PseudoRandomKey(secret.Bytes);
  }

  /// <summary>
  /// These conversions do not validate the source, but the Secret constructor still applies its
  /// IsNull check.
  /// </summary>
  public static implicit operator Secret(PseudoRandomKey pseudoRandomKey) {
    return new Secret(pseudoRandomKey.Key);
  }

  public static implicit operator Secret(KeyingMaterial outputKeyingMaterial) {
    return new Secret(outputKeyingMaterial.Key);
  }

  public override string ToString() {
    return StringUtilities.Format(StringLookup.GetString(58127), this.bytes);
  }
}
