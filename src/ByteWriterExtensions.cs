/*
 * Extension methods on BinaryBuffer that append a three-byte integer high byte first, and copy a
 * byte segment whether it is one array or many pieces.
 */
using System;

internal static class ByteWriterExtensions
{
	/// <exception cref="T:System.ArgumentNullException"><paramref name="writer" /> is <see langword="null" />.</exception>
	public static void WriteUInt24(this BinaryBuffer writer, UInt24 value)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(58757));
		}
		writer.WriteByte(value.HighByte);
		writer.WriteByte(value.MidByte);
		writer.WriteByte(value.LowByte);
	}

	/// <exception cref="T:System.ArgumentNullException"><paramref name="writer" /> is <see langword="null" />.</exception>
	public static void WriteBuffer(this BinaryBuffer writer, Segment<byte> value)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(58757));
		}
		if (value.IsEmpty)
		{
			return;
		}
		// A contiguous segment is copied in one WriteBytes call; otherwise each piece is written
		// by recursion, which skips empty pieces and splits nested ones the same way.
		if (value.IsContiguous)
		{
			writer.WriteBytes(value.Array, value.Offset, value.Count);
			return;
		}
		foreach (Segment<byte> item in value.Segments)
		{
			WriteBuffer(writer, item);
		}
	}
}
