/*
 * Sign-in method bits that combine, e.g. Password | PublicKey is 3.
 */
using System;

[Flags]
internal enum AuthFlags : long
{
	Password = 1L,
	PublicKey = 2L,
	KeyboardInteractive = 4L,
	Gssapi = 8L
}
