/*
 * LINQ-style helpers for IEnumerable check their arguments in the public methods and hand off to
 * private iterator methods. Null arguments therefore fail at the call, while the sequence itself
 * is read lazily, once per enumeration. Log and LogWithPrefix build on Peek and write each element
 * as it flows through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex;

// ReSharper disable once CheckNamespace
internal static class SequenceExtensions
{
	#region Public extensions

	public static IEnumerable<T> Prepend<T>(this IEnumerable<T> source, T addition)
	{
		if (source == null)
			throw new ArgumentNullException("source");
		return PrependIterator(source, addition);
	}

	/// <summary>
	/// The null check here sits inside the iterator, so a null source throws only when enumeration
	/// starts, not at the call.
	/// </summary>
	public static IEnumerable<T> Cast<T>(this IEnumerable source)
	{
		return CastIterator<T>(source);
	}

	public static IEnumerable<T> Append<T>(this IEnumerable<T> source, T append)
	{
		if (source == null)
			throw new ArgumentNullException("source");
		return AppendIterator(source, append);
	}

	public static IEnumerable<T> Log<T>(this IEnumerable<T> source, ILogWriter log)
	{
		return source.LogWithPrefix(log, string.Empty);
	}

	public static IEnumerable<T> LogWithPrefix<T>(this IEnumerable<T> source, ILogWriter log, string category)
	{
		if (source == null)
			throw new ArgumentNullException("source");
		if (log == null)
			throw new ArgumentNullException("log");
		var logger = new LogClosure<T>();
		logger.prefix = category ?? string.Empty;
		logger.logWriter = log;
		// Each element is logged at Info level only when the returned sequence is enumerated, so
		// enumerating it twice logs every element twice.
		return source.Peek(logger.Write);
	}

	public static void ForEach<T>(this IEnumerable<T> source, Action<T> selectorFunc)
	{
		if (source == null)
			throw new ArgumentNullException("source");
		if (selectorFunc == null)
			throw new ArgumentNullException("selectorFunc");
		// ForEach runs immediately, whereas Peek acts only when its result is enumerated.
		ForEachCore(source, selectorFunc);
	}

	public static IEnumerable<T> Peek<T>(this IEnumerable<T> source, Action<T> selectorFunc)
	{
		if (source == null)
			throw new ArgumentNullException("source");
		if (selectorFunc == null)
			throw new ArgumentNullException("selectorFunc");
		return PeekIterator(source, selectorFunc);
	}
	#endregion

	private static IEnumerable<T> PrependIterator<T>(IEnumerable<T> source, T addition)
	{
		yield return addition;
		foreach (T t in source)
			yield return t;
	}

	private static IEnumerable<T> CastIterator<T>(IEnumerable source)
	{
		if (source == null)
			throw new ArgumentNullException("source");
		// An element of an incompatible type throws InvalidCastException during enumeration.
		foreach (object t in source)
			yield return (T) t;
	}

	private static IEnumerable<T> AppendIterator<T>(IEnumerable<T> source, T append)
	{
		foreach (T t in source)
			yield return t;
		yield return append;
	}

	private static void ForEachCore<T>(IEnumerable<T> source, Action<T> selectorFunc)
	{
		foreach (T t in source)
			selectorFunc(t);
	}

	private static IEnumerable<T> PeekIterator<T>(IEnumerable<T> source, Action<T> selectorFunc)
	{
		foreach (T t in source)
		{
			selectorFunc(t);
			yield return t;
		}
	}

	sealed class LogClosure<T>
	{
		public string prefix;

		public ILogWriter logWriter;

		public void Write(T value)
		{
			// Concat treats a null value as an empty string. For example, prefix "x" and value 5
			// give "x5".
			var str = string.Concat(prefix, value);

			logWriter.Write(LogLevel.Info, typeof(SequenceExtensions), -1, "LINQ", str);
		}
	}
}
