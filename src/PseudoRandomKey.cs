/*
 * Wraps the key passed to HKDF expand, with a flag that is true only for constructed instances;
 * Secret converts both into and out of this type.
 */
using System;

internal struct PseudoRandomKey : IEquatable<PseudoRandomKey> {
  [FieldOnly] private Segment<byte> key;
  [FieldOnly] private bool isValid;
  public PseudoRandomKey(Segment<byte> key) {
    this = default(PseudoRandomKey);
    // The constructor rejects a segment flagged through IsNull with ArgumentException, while Secret
    // rejects the same case with ArgumentNullException.
    if (key.IsNull) {
      throw new ArgumentException(StringLookup.GetString(23397));
    }
    this.key = key;
    this.isValid = true;
  }

  public Segment<byte> Key {
    get {
      return this.key;
    }

  }

  public bool IsValid {
    get {
      return this.isValid;
    }

  }

  public void Validate() {
    if (!this.IsValid) {
      ExceptionHelpers.ThrowInvalidType<PseudoRandomKey>();
    }
  }

  /// <summary>
  /// Equality and hashing look only at Key, so the validity flag has no effect on them.
  /// </summary>
  public bool Equals(PseudoRandomKey other) {
    return this.Key.Equals(other.Key);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is PseudoRandomKey) {
      return this.Equals((PseudoRandomKey) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    return this.Key.GetHashCode();
  }

  /// <summary>
  /// This conversion calls no Validate, so a default instance yields its default segment.
  /// </summary>
  public static implicit operator Segment<byte>(PseudoRandomKey prk) {
    return prk.Key;
  }
}
