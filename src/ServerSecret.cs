/*
 * Binds a Secret to a declared length that must equal its byte count. The constructor validates
 * the secret, requires the length to hold a value and sets isValid last. A default instance is
 * therefore invalid, and both implicit conversions throw for it through Validate.
 */
using System;

internal struct ServerSecret : IEquatable<ServerSecret> {
  [FieldOnly] private Secret secret;
  [FieldOnly] private NonNegativeCount length;
  [FieldOnly] private bool isValid;
  public ServerSecret(Secret secret, NonNegativeCount length) {
    secret.Validate();
    length.ThrowIfNoValue();
    this.secret = secret;
    this.length = length;
    // A 32-byte secret passes only with a length of 32; any other length throws ArgumentException.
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
      ExceptionHelpers.ThrowInvalidType<ServerSecret>();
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

  public bool Equals(ServerSecret other) {
    return this.secret.Equals(other.secret) && this.length.Equals(other.length);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is ServerSecret) {
      return this.Equals((ServerSecret) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    // Evaluated as (secret hash * 397) ^ length hash, since multiplication binds tighter than XOR.
    return this.secret.GetHashCode() * 397 ^ this.length.GetHashCode();
  }

  public override string ToString() {
    return StringUtilities.Format(StringLookup.GetString(53789), this.length, this.secret);
  }

  public static implicit operator Secret(ServerSecret serverSecret) {
    serverSecret.Validate();
    return serverSecret.secret;
  }

  public static implicit operator Segment<byte>(ServerSecret serverSecret) {
    serverSecret.Validate();
    return serverSecret.SecretBytes;
  }
}
