/*
 * Open mode bits; All is 0x7F, the union of Read through Text (1+2+4+8+16+32+64 = 127).
 */
using System;

[Flags]
internal enum ModeFlags : uint
{
	None = 0u,
	Read = 1u,
	Write = 2u,
	Append = 4u,
	Create = 8u,
	Truncate = 0x10u,
	Exclusive = 0x20u,
	Text = 0x40u,
	All = 0x7Fu
}
