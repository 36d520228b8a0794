using System;

/// <summary>
/// Represents time-out settings.
/// </summary>
internal class TimeoutSet
{
	/// <summary>
	/// Number of milliseconds in a second.
	/// </summary>
	public const long MillisecondsPerSecond = 1000L;

	/// <summary>
	/// Number of seconds in a millisecond.
	/// </summary>
	public const double SecondsPerMillisecond = 0.001;

	/// <summary>
	/// Time-out settings with all values infinite.
	/// </summary>
	public static TimeoutSet Infinite = new TimeoutSet(-1);

	/// <summary>
	/// Read time-out value.
	/// </summary>
	public TimeSpan ReadTimeout { get; private set; }

	/// <summary>
	/// Write time-out value.
	/// </summary>
	public TimeSpan WriteTimeout { get; private set; }

	/// <summary>
	/// Connect time-out value.
	/// (infinite if unspecified)
	/// </summary>
	public TimeSpan ConnectTimeout { get; private set; }


	/// <summary>
	/// Gets the read time-out in milliseconds.
	/// </summary>
	public int ReadTimeoutMs
	{
		get
		{
			// The cast truncates fractions, so 1.9 ms becomes 1; an infinite TimeSpan of -1 ms
			// yields -1, the value the time-out APIs treat as no limit.
			return (int)ReadTimeout.TotalMilliseconds;
		}
	}

	/// <summary>
	/// Gets the write time-out in milliseconds.
	/// </summary>
	public int WriteTimeoutMs
	{
		get
		{
			return (int)WriteTimeout.TotalMilliseconds;
		}
	}

	/// <summary>
	/// Gets the connect time-out in milliseconds.
	/// </summary>
	public int ConnectTimeoutMs
	{
		get
		{
			// Constructors taking no connect time-out store -1 ms, so this returns -1 in that
			// case.
			return (int)ConnectTimeout.TotalMilliseconds;
		}
	}


	/// <summary>
	/// Stores time-out settings.
	/// </summary>
	public TimeoutSet(TimeSpan readTimeout, TimeSpan writeTimeout, TimeSpan connectTimeout)
	{
		this.ReadTimeout = readTimeout;
		this.WriteTimeout = writeTimeout;
		this.ConnectTimeout = connectTimeout;
	}

	/// <summary>
	/// Stores time-out settings.
	/// </summary>
	public TimeoutSet(TimeSpan readTimeout, TimeSpan writeTimeout)
		: this(readTimeout, writeTimeout, GetDefaultTimeout())
	{
		// These repeat what the chained constructor already stored; removing them changes nothing.
		this.ReadTimeout = readTimeout;
		this.WriteTimeout = writeTimeout;
	}

	/// <summary>
	/// Stores time-out settings.
	/// </summary>
	public TimeoutSet(int readTimeoutInMs, int writeTimeoutInMs, int connectTimeoutInMs)
		: this(TimeSpan.FromMilliseconds(readTimeoutInMs), TimeSpan.FromMilliseconds(writeTimeoutInMs), TimeSpan.FromMilliseconds(connectTimeoutInMs))
	{
	}

	/// <summary>
	/// Stores time-out settings.
	/// </summary>
	public TimeoutSet(int readTimeoutInMs, int writeTimeoutInMs)
		: this(readTimeoutInMs, writeTimeoutInMs, -1)
	{
	}

	/// <summary>
	/// Stores time-outs settings.
	/// </summary>
	public TimeoutSet(TimeSpan timeout)
		: this(timeout, timeout, timeout)
	{
	}

	/// <summary>
	/// Stores time-out settings.
	/// </summary>
	public TimeoutSet(int timeoutInMs)
		: this(timeoutInMs, timeoutInMs, timeoutInMs)
	{
	}

	/// <summary>
	/// Gets the infinite time-out used when none is specified.
	/// </summary>
	private static TimeSpan GetDefaultTimeout()
	{
		// Minus one millisecond is the conventional infinite time-out, matching Timeout.Infinite.
		return TimeSpan.FromMilliseconds(-1.0);
	}
}
