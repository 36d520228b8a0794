using System;

internal enum Mode3 {
	Read = 0,
	Write = 1,
	ReadWrite = 2,
}

/// <summary>
/// Tracks attempts and failures for one operation and decides whether to retry and how long to
/// wait.
/// </summary>
internal interface IRetryPolicy {
	System.Threading.Tasks.Task<int> Outcome {
		get;
	}

	Segment<byte> Buffer {
		get;
	}

	long Length {
		get;
	}

	System.Threading.CancellationToken Cancellation {
		get;
	}

	bool CanRetry {
		get;
	}

	int MaxAttempts {
		get;
	}

	int Attempt {
		get;
	}

	DelayKind Backoff {
		get;
	}

	TimeSpan Interval {
		get;
	}

	System.Collections.Generic.IEnumerable<Exception> Failures {
		get;
	}

	Option<Exception> FailureQueue {
		get;
	}

	void Record(Either<Exception, int> result);
	void Record(Exception error);
	void Record(int value);
	void Reset();
	void Fail(Exception error);
	bool ShouldRetry();
	/// <summary>
	/// Gives the wait before the given attempt, shaped by Backoff.
	/// </summary>
	int GetDelay(int attempt);
	int NextAttempt();
}

/// <summary>
/// How the delay grows between attempts: none, constant, linear or exponential.
/// </summary>
internal enum DelayKind {
	None = 0,
	Fixed = 1,
	Linear = 2,
	Exponential = 3,
}
