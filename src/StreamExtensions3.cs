/*
 * Extension methods that wrap a connection in a new decorator: a PrefixedStream with a byte
 * segment, or a GuardedStream with an AtomicFlag. Only the connection is null-checked.
 */
using System;

internal static class StreamExtensions3
{
	public static IConnection WrapWithBuffer(this IConnection connection, Segment<byte> prefix)
	{
		if (connection == null)
			throw new ArgumentNullException(StringLookup.GetString(28530));

		return new PrefixedStream(connection, prefix);
	}

	public static IConnection WrapWithOptions(this IConnection connection, AtomicFlag flag)
	{
		if (connection == null)
			throw new ArgumentNullException(StringLookup.GetString(28530));

		return new GuardedStream(connection, flag);
	}
}
