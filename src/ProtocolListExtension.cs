/*
 * Writes an ALPN extension built from the given protocol names into the buffer. A null buffer
 * throws ArgumentNullException.
 */
using System;

#pragma warning disable 1591

internal static class ProtocolListExtension
{
	public static void AddProtocolExtension(BinaryBuffer buffer, Segment<string> protocols)
	{
		if (buffer == null)
			throw new ArgumentNullException("a");

		TlsExtension alpn = new AlpnExtension(protocols, RecordType.ClientHello);
		alpn.WriteTo(buffer);
	}
}
