/*
 * Seven feature bits from 1 to 64 that combine freely; None is 0.
 */
using System;

[Flags]
public enum ProtocolFeatures : long
{
	None = 0L,
	Compression = 1L,
	KeepAlive = 2L,
	StrictKeyExchange = 4L,
	ExtensionNegotiation = 8L,
	Ping = 16L,
	ServerSignatureAlgorithms = 32L,
	NoFlowControl = 64L
}
