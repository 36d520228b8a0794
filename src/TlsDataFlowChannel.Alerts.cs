/// <summary>
/// Alert records sent by the channel.
/// </summary>
internal partial class TlsDataFlowChannel
{
	/// <summary>
	/// Serializes the alert (level byte, description byte) into an alert-record envelope that
	/// carries the alert as its extras, as ReceiveHandlers does.
	/// </summary>
	private static PayloadEnvelope CreateAlertEnvelope(Option<CipherSpec2> alert)
	{
		CipherSpec2 spec = alert.GetValue();
		BinaryBuffer buffer = new BinaryBuffer();
		new SpecWriter().Write(spec, buffer);
		return new PayloadEnvelope((Segment<byte>)buffer.ToArray(), AlertLevel.Alert, spec);
	}
}
