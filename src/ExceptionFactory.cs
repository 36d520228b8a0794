using System;

/// <summary>
/// Builds the exceptions thrown for argument values outside their allowed range.
/// </summary>
internal static class ExceptionFactory
{
	/// <summary>
	/// Creates the exception for a parameter whose value is out of range; the caller throws it.
	/// </summary>
	public static ArgumentOutOfRangeException ArgumentOutOfRange(string paramName, object actualValue, string message)
	{
		return new ArgumentOutOfRangeException(paramName, actualValue, message);
	}
}
