using System.Linq;
using System.Threading;

/// <summary>
/// Atomic flag.
/// </summary>
sealed class AtomicFlag
{
    const int True = 1;
    const int False = 0;
    /// <summary>
    /// Never stored. Used as both comparand and replacement, so CompareExchange only performs an
    /// atomic read of the state.
    /// </summary>
    const int IsTrueNoExchange = -1;
    int _state;

    /// <summary>
    /// Initializes a new instance of the AtomicFlag class.
    /// </summary>
    public AtomicFlag()
    {
        _state = False;
    }

    /// <summary>
    /// Gets the state of the atomic flag.
    /// </summary>
    public bool IsSet
    {
        get
        {
            // A compare-exchange whose replacement equals its comparand cannot change _state, yet
            // the read gets full-fence semantics.
            int state = Interlocked.CompareExchange(ref _state, IsTrueNoExchange, IsTrueNoExchange);
            return state == True;
        }
    }

    /// <summary>
    /// Gets a value indicating if the atomic flag is false.
    /// </summary>
    public bool IsClear
    {
        get { return !IsSet; }
    }

    /// <summary>
    /// Sets the flag to true if it is false.
    /// </summary>
    /// <returns>true if flag transitioned from false to true.</returns>
    public bool TrySet()
    {
        // Only one of several concurrent callers sees False here and so returns true.
        int oldValue = Interlocked.CompareExchange(ref _state, True, False);
        return oldValue == False;
    }

    /// <summary>
    /// Sets the flag to false if it is true.
    /// </summary>
    /// <returns>true if flag transitioned from true to false.</returns>
    public bool TryClear()
    {
        // Clearing is symmetric: concurrent callers race, and exactly one wins per set-to-clear
        // transition.
        int oldValue = Interlocked.CompareExchange(ref _state, False, True);
        return oldValue == True;
    }
}
