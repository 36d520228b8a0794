/// <summary>
/// Writes a five-byte header from position zero into a new or caller-supplied buffer: the level
/// byte, then the fixed value 771 and the length cut to 16 bits, both big-endian.
/// </summary>
internal static class HandshakeHeaderBuilder {
  public static AeadAdditionalData2 CreateHeader(int length, AlertLevel level) {
    return HandshakeHeaderBuilder.WriteHeader(length, level, new BinaryBuffer(new byte[5]));
  }

  public static AeadAdditionalData2 WriteHeader(int length, AlertLevel level, BinaryBuffer buffer) {
    buffer.Position2 = 0;
    buffer.WriteByte((byte) level);
    buffer.WriteUInt16BigEndian(771);
    buffer.WriteUInt16BigEndian((ushort) length);
    return new AeadAdditionalData2(buffer.GetBufferView());
  }
}
