/*
 * Forwards each chained-handler, request-handler and tree-item member to a node produced by a Lazy
 * factory, so the proxy can be linked and passed around before the node exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Defers creation of the real node until the first member is used; every call, including the Name
/// getter, forces Lazy.Value.
/// </summary>
internal class LazyNodeProxy<T0, T1> : IChainedHandler<T0, T1>, IRequestHandler<T0>, ITreeItem {
    private const string NullNodeMessage = "LazyDataFlowNodeProxy  - real node is null.";

    private readonly Lazy<IChainedHandler<T0, T1>> lazyNode;

    public LazyNodeProxy(Lazy<IChainedHandler<T0, T1>> node) {
        if (node == null)
            throw new ArgumentNullException(StringLookup.GetString(27617));

        lazyNode = node;
    }

    public void LinkTo(IRequestHandler<T1> target) {
        GetNode().LinkTo(target);
    }

    public void Start() {
        GetNode().Start();
    }

    public void Complete() {
        GetNode().Complete();
    }

    public void Fail(Exception error) {
        GetNode().Fail(error);
    }

    public Task ProcessAsync(T0 input, IExecutionContext context) {
        return GetNode().ProcessAsync(input, context);
    }

    public void Process(T0 input, IExecutionContext context) {
        GetNode().Process(input, context);
    }

    public bool TryProcess(T0 input, IExecutionContext context) {
        return GetNode().TryProcess(input, context);
    }

    public IEnumerable<ITreeItem> Children {
        get { return GetNode().Children; }
    }

    public string Name {
        get { return GetNode().Name; }
        set { GetNode().Name = value; }
    }

    public Task Completion {
        get { return GetNode().Completion; }
    }

    /// <summary>
    /// Lazy caches whatever the factory returned, so a null node makes this call and every later
    /// member call throw InvalidOperationException.
    /// </summary>
    private IChainedHandler<T0, T1> GetNode() {
        IChainedHandler<T0, T1> node = lazyNode.Value;
        if (node == null)
            throw new InvalidOperationException(StringLookup.GetString(27544));

        return node;
    }
}
