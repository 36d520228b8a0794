/*
 * Names single bits 0 to 7 and bit 15 so that masks can combine them.
 */
using System;

[Flags]
internal enum ExtensionFlags
{
	Bit7 = 0x80,
	Bit6 = 0x40,
	Bit5 = 0x20,
	Bit4 = 0x10,
	Bit3 = 0x8,
	Bit2 = 0x4,
	Bit1 = 0x2,
	Bit0 = 0x1,
	Bit15 = 0x8000
}
