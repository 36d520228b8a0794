/*
 * Pool whose item creation, return hook and discard hook are supplied as delegates, which PoolBase
 * calls when it needs a new item, takes one back, or drops one.
 */
using System;

/// <summary>
/// Implementation of <see cref="PoolBase{T0}"/> with callback functions.
/// </summary>
internal class FuncPool<T0> : PoolBase<T0> {
    private readonly Func<T0> factory;
    private readonly Action<T0> onReturning;
    private readonly Action<T0> onDiscard;

    public FuncPool(int capacity, Func<T0> factory) : base(capacity) {
        // The factory is required because Create calls it unconditionally; the two hooks may stay
        // null and are then skipped.
        if (factory == null) throw new ArgumentNullException(StringLookup.GetString(130231));

        this.factory = factory;
    }

    public FuncPool(int capacity, Func<T0> factory, Action<T0> onReturning, Action<T0> onDiscard) : this(capacity, factory) {
        this.onReturning = onReturning;
        this.onDiscard = onDiscard;
    }

    protected override void OnReturning(T0 item) {
        if (onReturning != null) onReturning(item);
    }

    protected override T0 Create() {
        return factory();
    }

    protected override void OnDiscard(T0 item) {
        if (onDiscard != null) onDiscard(item);
    }
}
