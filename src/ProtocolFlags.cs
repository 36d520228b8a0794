/*
 * Mode bits plus masks: LineModeMask (0x30) and EncodingMask (0x300) pick out their two-bit
 * fields.
 */
using System;

[Flags]
internal enum ProtocolFlags : int
{
	Binary = 1,
	Text = 2,
	LineModeLf = 16,
	LineModeMask = 0x30,
	EncodingUtf8 = 0x100,
	EncodingMask = 0x300
}
