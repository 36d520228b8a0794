/*
 * Caches values for about one lifetime of milliseconds using two generations of dictionaries. Time
 * since construction is split into lifetime-sized generations; new entries go into the current
 * map, and crossing one boundary demotes them to the previous map. Every public call except Clear
 * takes the lock and calls Advance before touching the maps, so the generation shift happens
 * first. Reads that hit the previous map move the entry back to the current one, which keeps
 * accessed entries alive across generations.
 */
using System.Collections.Generic;

internal class TimedCache<TKey, TValue>
{
    private readonly int lifetime;
    private readonly TickClock clock;
    private Dictionary<TKey, CacheEntry> currentEntries;
    private Dictionary<TKey, CacheEntry> previousEntries;
    private long generation;

    public int Lifetime
    {
        get
        {
            return lifetime;
        }
    }

    private readonly object syncRoot = new object();

    public TimedCache(int lifetime)
    {
        this.lifetime = lifetime;
        clock = new TickClock();
        currentEntries = new Dictionary<TKey, CacheEntry>();
        previousEntries = new Dictionary<TKey, CacheEntry>();
        generation = GetGeneration();
    }

    private long GetGeneration()
    {
        // This is integer division, so a lifetime of zero throws DivideByZeroException. With a
        // lifetime of 1000, 2500 elapsed ticks is generation 2.
        return clock.ElapsedTicks / Lifetime;
    }

    public TValue AddOrUpdate(TKey key, TValue value)
    {
        lock (syncRoot)
        {
            Advance();
            // Expiry is not checked here, so an update revives an entry still held in the previous
            // map.
            CacheEntry entry = FindEntry(key, false);
            if (entry != null)
            {
                entry.Value = value;
            }
            else
            {
                currentEntries[key] = new CacheEntry(value, clock);
            }
            return value;
        }
    }

    public TValue Get(TKey key)
    {
        lock (syncRoot)
        {
            Advance();
            CacheEntry entry = FindEntry(key, true);
            if (entry != null)
            {
                return entry.Value;
            }
            return default(TValue);
        }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (syncRoot)
        {
            Advance();
            CacheEntry entry = FindEntry(key, true);
            if (entry != null)
            {
                value = entry.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }
    }

    public void Clear()
    {
        lock (syncRoot)
        {
            previousEntries.Clear();
            currentEntries.Clear();
        }
    }

    private void Advance()
    {
        long newGeneration = GetGeneration();
        if (newGeneration == generation)
        {
            return;
        }
        previousEntries.Clear();
        // The previous map was cleared first, so the swap leaves the current map empty. A jump of
        // two or more generations, such as from 2 to 5, drops everything.
        if (newGeneration == generation + 1L)
        {
            CoreUtilities.Swap<Dictionary<TKey, CacheEntry>>(ref previousEntries, ref currentEntries);
        }
        else
        {
            currentEntries.Clear();
        }
        generation = newGeneration;
    }

    private CacheEntry FindEntry(TKey key, bool checkExpiry)
    {
        CacheEntry entry = LookupEntry(currentEntries, key, false);
        if (entry != null)
        {
            return entry;
        }
        // Entries found in the current map skip the expiry check. A hit here is moved into the
        // current map so it survives the next generation shift.
        entry = LookupEntry(previousEntries, key, checkExpiry);
        if (entry != null)
        {
            previousEntries.Remove(key);
            currentEntries[key] = entry;
        }
        return entry;
    }

    private CacheEntry LookupEntry(Dictionary<TKey, CacheEntry> entries, TKey key, bool checkExpiry)
    {
        CacheEntry entry;
        if (!entries.TryGetValue(key, out entry))
        {
            // On a miss the entry is null, so returning it signals not found.
            return entry;
        }
        if (checkExpiry && entry.IsExpired(Lifetime, clock))
        {
            entries.Remove(key);
            return null;
        }
        entry.Touch(clock);
        return entry;
    }

    private class CacheEntry
    {
        private long lastAccess;
        private TValue value;

        public TValue Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        public CacheEntry(TValue value, TickClock clock)
        {
            Value = value;
            Touch(clock);
        }

        public bool IsExpired(int lifetime, TickClock clock)
        {
            // Example: an entry last accessed at 1000 with a lifetime of 500 is expired at 1501
            // ticks but not at 1500.
            return lastAccess + lifetime < clock.ElapsedTicks;
        }

        public void Touch(TickClock clock)
        {
            lastAccess = clock.ElapsedTicks;
        }
    }

    private class TickClock
    {
        private long elapsed;
        private int lastTick;

        public TickClock()
        {
            Reset();
        }

        public void Reset()
        {
            elapsed = 0L;
            lastTick = System.Environment.TickCount;
        }

        public long ElapsedTicks
        {
            get
            {
                int previousTick = lastTick;
                lastTick = System.Environment.TickCount;
                // In an unchecked context, the int subtraction wraps when TickCount rolls over,
                // and the uint cast makes the difference a positive count. For example, a move
                // from int.MaxValue to int.MinValue adds 1. Each read updates the stored state.
                elapsed += (uint)(lastTick - previousTick);
                return elapsed;
            }
        }
    }
}
