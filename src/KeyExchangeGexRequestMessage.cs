/// <summary>
/// Sends an already encoded key-exchange payload under message type 32, reusing the base class
/// storage but writing its own type byte.
/// </summary>
internal class KeyExchangeGexRequestMessage : KeyExchangePayloadMessage
{
    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 32);
        WriteBytes(stream, GetPayload(), false);
    }

    public KeyExchangeGexRequestMessage(byte[] payload)
        : base(payload)
    {
    }
}
