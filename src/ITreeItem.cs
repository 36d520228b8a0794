/*
 * Declares startable, completable tree items with children, and request handlers that process a
 * request with an execution context.
 */
using System;

internal interface ITreeItem {
	System.Collections.Generic.IEnumerable<ITreeItem> Children {
		get;
	}
	string Name {
		get;
		set;
	}
	void Start();
	void Complete();
	void Fail(Exception error);
	System.Threading.Tasks.Task Completion {
		get;
	}
}

internal interface IRequestHandler<in T0> : ITreeItem {
	System.Threading.Tasks.Task ProcessAsync(T0 request, IExecutionContext context);
	void Process(T0 request, IExecutionContext context);
	bool TryProcess(T0 request, IExecutionContext context);
}

/// <summary>
/// Contravariant in the request type and covariant in the output type; LinkTo attaches a downstream
/// handler for the output.
/// </summary>
internal interface IChainedHandler<in T0, out T1> : IRequestHandler<T0> {
	void LinkTo(IRequestHandler<T1> target);
}
