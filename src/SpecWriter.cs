/*
 * Encodes a CipherSpec2 as two bytes, First then Second, mirroring SpecReader; the mode is not
 * written.
 */
using System;

internal class SpecWriter
{
	public virtual void Write(CipherSpec2 spec, BinaryBuffer buffer)
	{
		if (spec == null)
			throw new ArgumentNullException(StringLookup.GetString(58681));
		if (buffer == null)
			throw new ArgumentNullException(StringLookup.GetString(58675));

		buffer.WriteByte((byte) spec.First);
		buffer.WriteByte((byte) spec.Second);
	}
}
