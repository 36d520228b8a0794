/*
 * Decodes a CipherSpec2 from exactly two bytes, first code then second. It rejects any other
 * length and marks the result Secondary.
 */
using System;

internal class SpecReader
{
	public CipherSpec2 ReadSpec(IStreamBuffer buffer)
	{
		if (buffer == null)
			throw new ArgumentNullException(StringLookup.GetString(58720));
		if (buffer.Length != 2)
			throw new Tls13DecodeErrorException(StringLookup.GetString(58640));
		var first = (TlsAlertLevel) buffer.ReadByte();
		var second = (AlertCode) buffer.ReadByte();
		return new CipherSpec2(first, second, AlertLevel3.Secondary);
	}
}
