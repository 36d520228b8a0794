/*
 * Derives a secret with HKDF expand over a length-prefixed label structure.
 * ExpandLabelFromTranscript uses the transcript hash as the context and the hash computer's digest
 * size as the output length. ExpandLabelCore builds the label buffer and runs Hkdf.Expand with a
 * new callback state that keys the HMAC on the first block. It then wipes the label buffer.
 */
using System;

internal static class HkdfLabelExpander {
  public static Secret ExpandLabelFromTranscript(Secret secret, ProtocolLabel label, TranscriptHash transcriptHash, HashComputer2 hashComputer) {
    return HkdfLabelExpander.ExpandLabelCore(secret, label, (ValidatedBytes) transcriptHash, (int) HashDigestExtensions.ToHashDigest(hashComputer), hashComputer);
  }

  public static Secret ExpandLabelCore(Secret secret, ProtocolLabel label, ValidatedBytes context, int length, HashComputer2 hashComputer) {
    HkdfLabelExpander.ExpandCallbackState state = new HkdfLabelExpander.ExpandCallbackState();
    state.hmac = hashComputer;
    Segment<byte> hkdfLabel = HkdfLabelExpander.BuildHkdfLabel(label, context, length);
    state.firstPass = true;
    KeyingMaterial output = Hkdf.Expand((PseudoRandomKey) secret, hkdfLabel, (int) HashDigestExtensions.ToHashDigest(state.hmac), length, new Func<Segment<byte>, Segment<byte>, Segment<byte>>(state.ComputeBlock));
    TlsBufferExtensions.Wipe(hkdfLabel);
    return output;
  }

  private static Segment<byte> BuildHkdfLabel(ProtocolLabel label, ValidatedBytes context, int length) {
    Segment<byte> contextBytes = context.Bytes;
    int contextLength = contextBytes.Count;
    Segment<byte> labelBytes = label.Bytes;
    int labelLength = labelBytes.Count;
    // The layout is a 2-byte big-endian output length, a 1-byte label length, the label, a 1-byte
    // context length and the context; a 10-byte label with a 32-byte context gives 4 + 10 + 32 =
    // 46 bytes.
    int total = 4 + labelLength + contextLength;
    // The rented array can be longer than requested, so the slice limits the segment to exactly
    // total bytes.
    Segment<byte> result = ArrayExtensions.SliceRange<byte>(ObjectPool<byte>.Shared.Rent(total), 0, total);
    BinaryBuffer writer = new BinaryBuffer(result);
    writer.WriteUInt16BigEndian((ushort) length);
    writer.WriteByte((byte) labelLength);
    ByteWriterExtensions.WriteBuffer(writer, (Segment<byte>) label);
    writer.WriteByte((byte) contextLength);
    ByteWriterExtensions.WriteBuffer(writer, (Segment<byte>) context);
    return result;
  }

  private sealed class ExpandCallbackState {
    public bool firstPass;
    public HashComputer2 hmac;
    public Segment<byte> ComputeBlock(Segment<byte> key, Segment<byte> data) {
      // Only the first block sets the mode and the key. One state object must therefore serve a
      // single expansion, which ExpandLabelCore ensures by creating a new one on each call.
      if (this.firstPass) {
        HashComputer2 computer = this.hmac;
        computer.State = (ChannelMode) 1;
        this.hmac.SetKey(key.GetArray());
        this.firstPass = false;
      }
      return (Segment<byte>) this.hmac.ComputeHash(data.GetArray());
    }
  }
}
