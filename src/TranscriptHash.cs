/*
 * Holds a hash value together with its algorithm and accepts only bytes whose count equals that
 * algorithm's digest size. Valid instances convert to a segment or to ValidatedBytes, the form
 * that ExpandLabelFromTranscript casts it to as HKDF context. Both conversions run Validate first,
 * so a default instance throws.
 */
using System;

internal struct TranscriptHash : IEquatable<TranscriptHash> {
  [FieldOnly] private Segment<byte> hash;
  [FieldOnly] private Rebex.Security.Cryptography.HashingAlgorithmId algorithm;
  [FieldOnly] private bool isValid;
  public TranscriptHash(Segment<byte> hash, Rebex.Security.Cryptography.HashingAlgorithmId algorithm) {
    this = default(TranscriptHash);
    // For example, an algorithm with a 32-byte digest rejects a 48-byte hash with
    // ArgumentException.
    if (hash.Count != (int) HashBufferCache.ToDigest(algorithm)) {
      throw new ArgumentException(StringLookup.GetString(11310));
    }
    this.hash = hash;
    this.algorithm = algorithm;
    this.isValid = true;
  }

  public Segment<byte> Hash {
    get {
      return this.hash;
    }

  }

  public int HashLength {
    get {
      return this.Hash.Count;
    }

  }

  public bool IsValid {
    get {
      return this.isValid;
    }

  }

  public Rebex.Security.Cryptography.HashingAlgorithmId Algorithm {
    get {
      return this.algorithm;
    }

  }

  public void Validate() {
    if (!this.IsValid) {
      ExceptionHelpers.ThrowInvalidType<ValidatedBytes>();
    }
  }

  /// <summary>
  /// Equality and hashing compare only the bytes, so equal bytes under different algorithms compare
  /// equal.
  /// </summary>
  public bool Equals(TranscriptHash other) {
    return this.Hash.Equals(other.Hash);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is TranscriptHash) {
      return this.Equals((TranscriptHash) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    return this.Hash.GetHashCode();
  }

  public static implicit operator Segment<byte>(TranscriptHash messagesHash) {
    messagesHash.Validate();
    return messagesHash.Hash;
  }

  public static implicit operator ValidatedBytes(TranscriptHash messagesHash) {
    messagesHash.Validate();
    return new ValidatedBytes(messagesHash.Hash);
  }
}
