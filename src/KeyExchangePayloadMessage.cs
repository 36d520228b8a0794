/// <summary>
/// Writes a caller-supplied, already encoded key-exchange payload after type byte 30; subclasses
/// read it through GetPayload to send it under a different type.
/// </summary>
internal class KeyExchangePayloadMessage : SerializableBase
{
    private byte[] payload;

    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 30);
        WriteBytes(stream, payload, false);
    }

    protected byte[] GetPayload()
    {
        return payload;
    }

    public KeyExchangePayloadMessage(byte[] payload)
    {
        this.payload = payload;
    }
}
