using System;
using System.Threading.Tasks;

/// <summary>
/// Asynchronous synchronization for a value.
/// </summary>
/// <typeparam name="T">Synchronized value type.</typeparam>
class LockedValue<T> : IDisposable
{
    T _value;
    readonly TaskRunner _asyncSynchronizer = new TaskRunner();

    /// <summary>
    /// Initializes a new instance of the LockedValue class.
    /// </summary>
    /// <param name="value">Initial value.</param>
    public LockedValue(T value)
    {
        SetValue(value);
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public T Value
    {
        get
        {
            // The runner instance doubles as the monitor for plain reads and writes of _value.
            // Value can therefore be read while an update is still running, and it returns the
            // latest value that was set.
            lock (_asyncSynchronizer)
            {
                return _value;
            }
        }
    }

    /// <summary>
    /// Releases all resources used by the LockedValue.
    /// </summary>
    public void Dispose()
    {
        _asyncSynchronizer.Dispose();
    }

    /// <summary>
    /// Asynchronous update of the value.
    /// </summary>
    /// <param name="updateProvider">Function that provides the asynchronous update.</param>
    /// <returns>Task that completes when the value has been updated.</returns>
    public Task UpdateAsync(
        Func<T, ValueSetter, Task> updateProvider)
    {
        var asyncParameter = new VoidUpdateContext();
        asyncParameter.owner = this;
        asyncParameter.updater = updateProvider;
        // The update runs inside the runner, so overlapping UpdateAsync calls run one at a time,
        // each seeing the value left by the previous update.
        return _asyncSynchronizer.RunAsync(asyncParameter.InvokeUpdate);
    }

    /// <summary>
    /// Asynchronous update of the value.
    /// </summary>
    /// <typeparam name="TResult">Return type of the value-updating function.</typeparam>
    /// <param name="updateProvider">Function that provides the asynchronous update.</param>
    /// <returns>Task that contains the return value of the update.</returns>
    public Task<TResult> UpdateAsync2<TResult>(
        Func<T, ValueSetter, Task<TResult>> updateProvider)
    {
        var asyncParameter = new ResultUpdateContext<TResult>();
        asyncParameter.owner = this;
        asyncParameter.updater = updateProvider;
        return _asyncSynchronizer.RunAsync2(asyncParameter.InvokeUpdate);
    }

    void SetValue(T value)
    {
        lock (_asyncSynchronizer)
        {
            _value = value;
        }
    }

    sealed class VoidUpdateContext
    {
        public LockedValue<T> owner;
        public Func<T, ValueSetter, Task> updater;

        public Task InvokeUpdate()
        {
            T value;
            lock (owner._asyncSynchronizer)
            {
                // Snapshot taken under the lock. If the updater never calls the setter, the stored
                // value stays unchanged.
                value = owner._value;
            }
            // The setter is passed in so the updater can store a new value at any point, including
            // after its own awaits.
            return updater(value, owner.SetValue);
        }
    }

    sealed class ResultUpdateContext<TResult>
    {
        public LockedValue<T> owner;
        public Func<T, ValueSetter, Task<TResult>> updater;

        public Task<TResult> InvokeUpdate()
        {
            T value;
            lock (owner._asyncSynchronizer)
            {
                value = owner._value;
            }
            return updater(value, owner.SetValue);
        }
    }

    /// <summary>
    /// Sets the synchronized value.
    /// </summary>
    /// <param name="value">New value.</param>
    public delegate void ValueSetter(T value);
}
