/*
 * Immutable holder pairing a payload segment with its record type, optional extras and a final
 * flag; the shorter constructors default extras to empty and the flag to false.
 */
using System;

/// <summary>
/// Holds a payload together with its record type and optional extra data.
/// </summary>
internal class PayloadEnvelope
{
	public PayloadEnvelope(ArraySegment<byte> payload, AlertLevel status)
		: this((Segment<byte>)payload, status, Option<object>.Empty, false)
	{
	}

	public PayloadEnvelope(Segment<byte> payload, AlertLevel status, Option<object> extras)
		: this(payload, status, extras, false)
	{
	}

	public PayloadEnvelope(Segment<byte> payload, AlertLevel status, Option<object> extras, bool isFinal)
	{
		Payload = payload;
		Status = status;
		// A null extras option becomes None, so Extras is never null.
		Extras = extras ?? OptionBase.None<object>();
		IsFinal = isFinal;
	}

	public bool IsFinal { get; private set; }

	public Segment<byte> Payload { get; private set; }

	public AlertLevel Status { get; private set; }

	public Option<object> Extras { get; private set; }
}
