/*
 * Collects per-item values for an execution context. Add pushes descriptors into a concurrent
 * queue, and Entries and Describe read an array snapshot of it. Recording happens only when the
 * context is enabled; otherwise adds are dropped and reads return empty results. A lazily created
 * dictionary provides shared properties, and the static Create methods build instances with
 * recording off by default.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

internal class MessageLog : IExecutionContext
{
    private readonly ConcurrentQueue<ValueDescriptor> entries;
    /// <summary>
    /// Not readonly, because the Properties getter creates it on first use.
    /// </summary>
    private ConcurrentDictionary<object, object> properties;

    private MessageLog(int capacity, string category, IRetryPolicy retryPolicy, bool enabled, ILogSink logger)
    {
        if (retryPolicy == null)
            throw new ArgumentNullException(StringLookup.GetString(27345));
        if (string.IsNullOrEmpty(category))
            throw new ArgumentException(StringLookup.GetString(27337));
        if (logger == null)
            throw new ArgumentNullException(StringLookup.GetString(27385));

        // The capacity argument is stored as Id and used only in ToString.
        Id = capacity;
        Label = category;
        Parent = logger;
        RetryPolicy = retryPolicy;
        IsEnabled = enabled;
        // The queue exists only when enabled; every reader checks IsEnabled before touching it.
        if (IsEnabled)
        {
            entries = new ConcurrentQueue<ValueDescriptor>();
        }
    }

    /// <summary>
    /// With no sink given, NullLogger.Instance is stored as Parent.
    /// </summary>
    public MessageLog(int capacity, string category, IRetryPolicy retryPolicy, bool enabled)
        : this(capacity, category, retryPolicy, enabled, NullLogger.Instance)
    {
    }

    public virtual void Add(ValueDescriptor entry)
    {
        if (entry == null)
            throw new ArgumentNullException(StringLookup.GetString(27381));

        // When recording is off, an entry still has to pass the null check but is then dropped.
        if (IsEnabled)
        {
            entries.Enqueue(entry);
        }
    }

    public virtual void Add(ITreeItem item, object value)
    {
        if (item == null)
            throw new ArgumentNullException(StringLookup.GetString(27376));

        Add(new ValueDescriptor(item, value));
    }

    public virtual string Describe()
    {
        if (!IsEnabled)
            return string.Empty;

        // Captured by the formatting lambda: each entry gets the next index, and the separator
        // goes before every entry except the first. With three entries, the indices are 0, 1 and
        // 2, and the separator comes before 1 and 2.
        int count = 0;
        // Works on the snapshot from Entries, so entries added meanwhile are not included.
        return Entries.Aggregate(
            new StringBuilder(),
            (builder, entry) => builder.AppendFormat(
                CultureInfo.InvariantCulture,
                StringLookup.GetString(27487),
                count > 0 ? StringLookup.GetString(27503) : "",
                count++,
                entry.Owner,
                entry.Description),
            builder => builder.ToString());
    }

    public int Id { get; private set; }

    public string Label { get; private set; }

    public ILogSink Parent { get; private set; }

    public IRetryPolicy RetryPolicy { get; private set; }

    public bool IsEnabled { get; private set; }

    public ConcurrentDictionary<object, object> Properties
    {
        get
        {
            if (properties == null)
            {
                ConcurrentDictionary<object, object> created = new ConcurrentDictionary<object, object>();
                // Two threads may each build a dictionary, but only the first one stored is kept,
                // and both return that same one.
                Interlocked.CompareExchange(ref properties, created, null);
            }
            return properties;
        }
    }

    public IEnumerable<ValueDescriptor> Entries
    {
        get
        {
            if (!IsEnabled)
                return Enumerable.Empty<ValueDescriptor>();

            // ToArray copies the queue, so callers can enumerate while other threads keep adding.
            return entries.ToArray();
        }
    }

    public bool IsCompleted
    {
        // True once at least one entry is recorded; always false when recording is off.
        get { return IsEnabled && entries.Count != 0; }
    }

    public bool IsReady
    {
        get { return false; }
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(27371), new object[] { Id, Label, RetryPolicy, IsEnabled });
    }

    public static IExecutionContext Create(int capacity, string category, ILogSink logger, IRetryPolicy retryPolicy)
    {
        // This shorter form builds a context with recording off.
        return Create(capacity, category, logger, false, retryPolicy);
    }

    public static IExecutionContext Create(int capacity, string category, ILogSink logger, bool enabled, IRetryPolicy retryPolicy)
    {
        return new MessageLog(capacity, category, retryPolicy, enabled, logger);
    }
}
