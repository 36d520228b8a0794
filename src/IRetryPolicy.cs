/*
 * Declares an attempt-tracking policy that exposes a completion task, a byte segment,
 * cancellation, attempt counts, delay kind and duration, and recorded errors, with methods to
 * record results, reset, fail, decide whether to retry and compute delays, alongside two
 * supporting enums.
 */
using System;

internal enum Mode3 {
	Read = 0,
	Write = 1,
	ReadWrite = 2,
	Default = 3,
	Sequential = 4,
	Multiple = 5,
}

internal interface IRetryPolicy {
	System.Threading.Tasks.Task<int> Completion {
		get;
	}

	Segment<byte> Stream {
		get;
	}

	long Length3 {
		get;
	}

	System.Threading.CancellationToken CancellationToken {
		get;
	}

	bool CanRead {
		get;
	}

	int MaxAttempts {
		get;
	}

	int Attempt {
		get;
	}

	DelayKind Source {
		get;
	}

	TimeSpan Delay {
		get;
	}

	System.Collections.Generic.IEnumerable<Exception> Errors {
		get;
	}

	Option<Exception> FirstError {
		get;
	}

	void Record(Either<Exception, int> result);
	void Record(Exception error);
	void Record(int value);
	void Reset();
	void Fail(Exception error);
	bool ShouldRetry();
	int GetDelay(int attempt);
	int NextAttempt();
}

internal enum DelayKind {
	None = 0,
	Fixed = 1,
	Linear = 2,
	Exponential = 3,
	Send = 4,
	Receive = 5,
	Read = 6,
	Cancelled = 7,
}
