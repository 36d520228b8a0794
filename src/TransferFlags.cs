/*
 * Same bit values as ModeFlags Read through Text, held in a long.
 */
using System;

[Flags]
internal enum TransferFlags : long
{
	Read = 1L,
	Write = 2L,
	Append = 4L,
	Create = 8L,
	Truncate = 0x10L,
	Exclusive = 0x20L,
	Text = 0x40L
}
