/*
 * Declares a context exposing an id, a label, a parent log sink, a retry policy, a concurrent
 * property bag, and value entries that callers can add and describe.
 */
using System.Collections.Concurrent;

internal interface IExecutionContext {
	int Id {
		get;
	}

	string Label {
		get;
	}

	ILogSink Parent {
		get;
	}

	IRetryPolicy RetryPolicy {
		get;
	}

	bool IsEnabled {
		get;
	}

	ConcurrentDictionary<object, object> Properties {
		get;
	}

	System.Collections.Generic.IEnumerable<ValueDescriptor> Entries {
		get;
	}

	void Add(ValueDescriptor entry);
	void Add(ITreeItem item, object value);
	string Describe();
	bool IsReady {
		get;
	}

	bool IsCompleted {
		get;
	}
}
