using System;

/// <summary>
/// Guard object that maintains a stack of pooled resources.
/// </summary>
/// <typeparam name="T0">Pooled type.</typeparam>
internal abstract class PoolBase<T0> : IDisposable {
    //
    // fields
    //

    private int count;
    // stack mutex
    private readonly object sync = new object();
    // stack entries
    private readonly T0[] items;

    //
    // helper contract
    //

    protected abstract T0 Create();

    protected PoolBase(int capacity) {
        items = new T0[capacity];
    }

    protected virtual void OnReturning(T0 item) {
    }

    protected virtual void OnDiscard(T0 item) {
    }

    //
    // IDisposable
    //

    public void Dispose() {
        lock (sync) {
            while (count > 0) {
                var item = items[--count];
                OnDiscard(item);
            }
        }
    }

    //
    // instance contract
    //

    /// <summary>
    /// Returns the object stored in the pool or allocates a new one.
    /// </summary>
    public T0 Take() {
        lock (sync) {
            if (count > 0) {
                return items[--count];
            }
        }

        // Allocation happens outside the lock, so an empty pool does not block other threads while
        // Create runs.
        return Create();
    }

    public Pooled<T0> TakeDisposable() {
        var item = Take();
        return new Pooled<T0>(item, Return);
    }

    public void Return(T0 item) {
        // The returning hook runs before the capacity check, so it also sees items that are
        // discarded because the stack is full.
        OnReturning(item);

        lock (sync) {
            if (count < items.Length) {
                items[count++] = item;
                return;
            }
        }

        OnDiscard(item);
    }

    public bool TryTake(out T0 item) {
        lock (sync) {
            if (count > 0) {
                item = items[--count];
                return true;
            }

            item = default;
            return false;
        }
    }

    public bool TryTakeDisposable(out Pooled<T0> pooled) {
        T0 item;
        var taken = TryTake(out item);

        pooled = taken ? new Pooled<T0>(item, Return) : null;
        return taken;
    }
}
