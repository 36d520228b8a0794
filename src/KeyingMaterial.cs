/*
 * Wraps the key segment produced by HKDF expand. Equality and hashing delegate to the segment, and
 * implicit conversions turn it into a segment or, through Secret, into a secret.
 */
using System;

internal struct KeyingMaterial : IEquatable<KeyingMaterial> {
  [FieldOnly] private Segment<byte> key;
  public KeyingMaterial(Segment<byte> key) {
    this = default(KeyingMaterial);
    // The constructor rejects a segment that the Segment type flags through IsNull.
    if (key.IsNull) {
      throw new ArgumentNullException(StringLookup.GetString(23397));
    }
    this.key = key;
  }

  public Segment<byte> Key {
    get {
      return this.key;
    }

  }

  public bool Equals(KeyingMaterial other) {
    return this.Key.Equals(other.Key);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is KeyingMaterial) {
      return this.Equals((KeyingMaterial) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    return this.Key.GetHashCode();
  }

  /// <summary>
  /// Unlike the conversions on Secret, this one runs no validity check, so default(KeyingMaterial)
  /// yields its default segment.
  /// </summary>
  public static implicit operator Segment<byte>(KeyingMaterial ikm) {
    return ikm.Key;
  }
}
