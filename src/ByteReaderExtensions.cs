/*
 * Extension methods on IStreamBuffer that decode values starting at the buffer's current position:
 * three-byte integers, byte runs, ASCII text, arrays counted in items, and lists bounded by a byte
 * length. Reads move Position2 forward through the reader's ReadByte, ReadBytes or Advance, or
 * through the supplied per-item callbacks. IsAtEnd and ReadRemaining only look at the position.
 */
using System;
using System.Collections.Generic;

internal static class ByteReaderExtensions
{
	/// <exception cref="T:System.ArgumentNullException"><paramref name="reader" /> is <see langword="null" />.</exception>
	public static UInt24 ReadUInt24(this IStreamBuffer reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(57249));
		}
		// The first byte read is passed as the third UInt24 constructor argument and the last byte
		// read as the first; WriteUInt24 emits HighByte, then MidByte, then LowByte.
		byte major = reader.ReadByte();
		byte b = reader.ReadByte();
		byte minor = reader.ReadByte();
		return new UInt24(minor, b, major);
	}

	/// <exception cref="T:System.ArgumentNullException"><paramref name="reader" /> is <see langword="null" />.</exception>
	public static Segment<byte> ReadBytes(this IStreamBuffer reader, int length)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(57249));
		}
		// A zero length returns the shared TlsConstants.EmptyBytes without calling the reader, so
		// the position does not move.
		if (length == 0)
		{
			return (Segment<byte>)TlsConstants.EmptyBytes;
		}
		return (Segment<byte>)reader.ReadBytes(length);
	}

	/// <exception cref="T:System.ArgumentNullException"><paramref name="reader" /> is <see langword="null" />.</exception>
	/// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="count" /> is negative.</exception>
	public static T0[] ReadArray<T0>(this IStreamBuffer reader, Func<IStreamBuffer, T0> read, int count)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(57249));
		}
		if (count < 0)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(55386));
		}
		T0[] array;
		T0[] array2 = (array = new T0[count]);
		// Here count is a number of items, not bytes; with zero the loop never runs, read is never
		// called and an empty array is returned.
		for (int i = 0; i < count; i++)
		{
			array[i] = read(reader);
		}
		return array2;
	}

	/// <exception cref="T:System.ArgumentNullException"><paramref name="reader" /> is <see langword="null" />.</exception>
	public static bool IsAtEnd(this IStreamBuffer reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(57249));
		}
		return reader.Position2 == reader.Length;
	}

	/// <exception cref="T:System.ArgumentNullException"><paramref name="reader" /> is <see langword="null" />.</exception>
	/// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="length" /> is negative.</exception>
	/// <exception cref="T:ItemStateException">Buffer contains insufficient data.</exception>
	public static string ReadString(this IStreamBuffer reader, int length)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(57249));
		}
		if (length < 0)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(58145));
		}
		// The check runs before anything is read, so a short buffer throws without moving: Length
		// 10, Position2 7 and length 4 fail because 4 > 3.
		if (length > reader.Length - reader.Position2)
		{
			throw new ItemStateException(StringLookup.GetString(55369));
		}
		Segment<byte> buffer = reader.GetBufferView().Flatten();
		// The flattened view begins at the buffer start, so Position2 is added to the segment's
		// own Offset to reach the first unread byte.
		string text = TextEncodings.AsciiEncoding.GetString(buffer.Array, buffer.Offset + reader.Position2, length);
		reader.Advance(length);
		return text;
	}

	/// <exception cref="T:System.ArgumentNullException"><paramref name="reader" /> is <see langword="null" />.</exception>
	public static Segment<byte> ReadRemaining(this IStreamBuffer reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(57249));
		}
		// Returns the unread tail without advancing, so the same bytes remain available to the
		// next read.
		return reader.GetBufferView().Slice(reader.Position2);
	}

	/// <exception cref="T:Tls13DecodeErrorException">The items read do not end at <paramref name="count" /> bytes.</exception>
	public static Segment<T0> ReadList<T0>(this IStreamBuffer reader, Func<IStreamBuffer, T0> read, int count)
	{
		int num = 0;
		List<T0> list = new List<T0>();
		// Here count is a byte budget, and each item's size is the position change across read;
		// for count 5 and items of 2, 2 and 2 bytes, num reaches 6 and the check below throws. A
		// count of zero or less yields an empty array.
		while (num < count)
		{
			int position = reader.Position2;
			T0 item = read(reader);
			list.Add(item);
			num += reader.Position2 - position;
		}
		if (num > count)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		return (Segment<T0>)list.ToArray();
	}
}
