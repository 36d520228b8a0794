/*
 * Wraps a label string together with its ASCII bytes. The constructor computes the bytes through
 * the encoder delegate, which the static constructor wraps once with MemoizeConcurrent. Equality
 * compares the Label strings, while GetHashCode uses Bytes. The implicit conversion to a segment
 * throws for a default instance through EnsureValid.
 */
using System;

internal struct ProtocolLabel : IEquatable<ProtocolLabel> {
  private static readonly Func<string, Segment<byte>> encoder;
  [FieldOnly] private string label;
  [FieldOnly] private Segment<byte> bytes;
  [FieldOnly] private bool isDefined;
  static ProtocolLabel() {
    encoder = new Func<string, Segment<byte>>(ProtocolLabel.EncodeAscii);
    encoder = DelegateExtensions.MemoizeConcurrent<Segment<byte>, string>(encoder);
  }

  public ProtocolLabel(string label) {
    this = default(ProtocolLabel);
    if (label == null) {
      throw new ArgumentNullException(StringLookup.GetString(53698));
    }
    this.label = label;
    this.bytes = encoder(label);
    this.isDefined = true;
  }

  public bool IsDefined {
    get {
      return this.isDefined;
    }

  }

  public Segment<byte> Bytes {
    get {
      return this.bytes;
    }

  }

  public string Label {
    get {
      // A default instance has a null label, so this fallback lets Equals and ToString run; two
      // default instances compare equal through it.
      return this.label ?? StringLookup.GetString(53753);
    }

  }

  public static implicit operator Segment<byte>(ProtocolLabel label) {
    label.EnsureValid();
    return label.Bytes;
  }

  public bool Equals(ProtocolLabel other) {
    return this.Label.Equals(other.Label);
  }

  public override bool Equals(object obj) {
    if (object.ReferenceEquals(null, obj)) {
    } else if (obj is ProtocolLabel) {
      return this.Equals((ProtocolLabel) obj);
    }
    return false;
  }

  public override int GetHashCode() {
    return this.Bytes.GetHashCode();
  }

  public void EnsureValid() {
    if (!this.IsDefined) {
      ExceptionHelpers.ThrowInvalidType<ProtocolLabel>();
    }
  }

  private static Segment<byte> EncodeAscii(string text) {
    // Encoding.ASCII replaces characters outside the 7-bit range with '?'.
    return (Segment<byte>) System.Text.Encoding.ASCII.GetBytes(text);
  }

  public override string ToString() {
    return StringUtilities.Format(StringLookup.GetString(53746), this.IsDefined, this.Label, this.Bytes);
  }
}
