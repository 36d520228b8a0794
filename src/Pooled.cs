/*
 * Pairs a value with a release callback that runs at most once, on the first Dispose; after that,
 * reading Value throws ObjectDisposedException.
 */
using System;
using System.Threading;

/// <summary>
/// Associates an acquired buffer with a release action.
/// </summary>
internal class Pooled<T0> : IDisposable {
    private Action<T0> release;
    private readonly T0 value;

    public Pooled(T0 value, Action<T0> release) {
        if (release == null)
            throw new ArgumentNullException(StringLookup.GetString(130224));

        this.release = release;
        this.value = value;
    }

    public T0 Value {
        get {
            if (release == null) {
                throw new ObjectDisposedException(StringUtilities.Format(StringLookup.GetString(130211), typeof(T0).FullName));
            }

            return value;
        }
    }

    public void Dispose() {
        // Interlocked.Exchange clears the callback atomically, so repeated or concurrent Dispose
        // calls invoke it only once.
        var action = Interlocked.Exchange(ref release, null);
        if (action != null) action(value);
    }
}
