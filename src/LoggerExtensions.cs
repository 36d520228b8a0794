/*
 * Helpers on ILogSink gate their work on the sink's Level: a message passes when Level is at or
 * below the requested level. For filtered messages, the formatting, the lazy callback and the
 * exception text are all skipped.
 */
using System;
using Rebex;

// ReSharper disable once CheckNamespace
internal static class LoggerExtensions
{
	public static bool IsEnabled(this ILogSink writer, LogLevel level)
	{
		return writer.Level <= level;
	}

	public static void LogFormat(this ILogSink writer, LogLevel level, string category,
		string format, params object[] args)
	{
		if (writer.Level > level)
			return;
		var message = StringUtilities.Format(format, args);
		writer.Write(level, category, message);
	}

	/// <summary>
	/// messageFunc is called only when the level passes, and then exactly once.
	/// </summary>
	public static void LogLazy(this ILogSink writer, LogLevel level, string category, Func<string> messageFunc)
	{
		if (writer.Level <= level)
			writer.Write(level, category, messageFunc());
	}

	public static void LogBuffer(this ILogSink writer, LogLevel level, string category, string format,
		Segment<byte> buffer)
	{
		if (writer.Level <= level)
			writer.Write(level, category, format, buffer.Array, buffer.Offset, buffer.Count);
	}

	public static void LogException(this ILogSink writer, LogLevel level, string category, string format,
		System.Exception ex)
	{
		if (writer.Level <= level)
			writer.Write(level, category, StringUtilities.Format("{0}\r\n{1}", format, ex));
	}
}
