/*
 * Action bits, one per value; All (0x7FF) covers every member.
 */
using System;

[Flags]
public enum ActionFlags : long
{
	Connect = 1L,
	Authenticate = 2L,
	Browse = 4L,
	Download = 8L,
	Upload = 0x10L,
	Create = 0x20L,
	Delete = 0x40L,
	All = 0x7FFL
}
