/*
 * Base exception that keeps its error kind, request URI and proxy address as entries in
 * Exception.Data under looked-up keys, not in fields. Only subclasses can set them.
 */
using System;
using System.Runtime.Serialization;

internal abstract class ProxyExceptionBase : Exception
{
	public ErrorCode3 ErrorKind
	{
		get
		{
			// A missing or non-ErrorCode3 entry reads as Unknown. The two string properties
			// likewise read as null when their entry is missing or not a string.
			if (Data[StringLookup.GetString(32452)] is ErrorCode3 kind)
			{
				return kind;
			}
			return ErrorCode3.Unknown;
		}
		protected set
		{
			Data[StringLookup.GetString(32452)] = value;
		}
	}

	public string RequestUri
	{
		get
		{
			return Data[StringLookup.GetString(32509)] as string;
		}
		protected set
		{
			Data[StringLookup.GetString(32509)] = value;
		}
	}

	public string ProxyAddress
	{
		get
		{
			return Data[StringLookup.GetString(32496)] as string;
		}
		protected set
		{
			Data[StringLookup.GetString(32496)] = value;
		}
	}

	public ProxyExceptionBase(string message)
		: this(message, null)
	{
	}

	public ProxyExceptionBase(string message, Exception innerException)
		: base(message, innerException)
	{
	}

	protected ProxyExceptionBase(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
	}
}
