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
    private ConcurrentDictionary<object, object> properties;

    private MessageLog(int capacity, string category, IRetryPolicy retryPolicy, bool enabled, ILogSink logger)
    {
        if (retryPolicy == null)
            throw new ArgumentNullException(StringLookup.GetString(27345));
        if (string.IsNullOrEmpty(category))
            throw new ArgumentException(StringLookup.GetString(27337));
        if (logger == null)
            throw new ArgumentNullException(StringLookup.GetString(27385));

        Capacity = capacity;
        Category = category;
        Formatter = logger;
        Sink = retryPolicy;
        IsEnabled2 = enabled;
        // The queue exists only when enabled; every reader checks IsEnabled2 before touching it.
        if (IsEnabled2)
        {
            entries = new ConcurrentQueue<ValueDescriptor>();
        }
    }

    public MessageLog(int capacity, string category, IRetryPolicy retryPolicy, bool enabled)
        : this(capacity, category, retryPolicy, enabled, NullLogger.Instance)
    {
    }

    public virtual void Add(ValueDescriptor entry)
    {
        if (entry == null)
            throw new ArgumentNullException(StringLookup.GetString(27381));

        if (IsEnabled2)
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
        if (!IsEnabled2)
            return string.Empty;

        // count is captured by the lambda: it numbers entries from zero and picks the separator,
        // which is omitted before the first entry.
        int count = 0;
        // Works on the snapshot from Entries2, so entries added meanwhile are not included.
        return Entries2.Aggregate(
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

    public int Capacity { get; private set; }

    public string Category { get; private set; }

    public ILogSink Formatter { get; private set; }

    public IRetryPolicy Sink { get; private set; }

    public bool IsEnabled2 { get; private set; }

    public ConcurrentDictionary<object, object> Properties2
    {
        get
        {
            // Lazily created; if two threads race, CompareExchange keeps the first instance and
            // both return it.
            if (properties == null)
            {
                ConcurrentDictionary<object, object> created = new ConcurrentDictionary<object, object>();
                Interlocked.CompareExchange(ref properties, created, null);
            }
            return properties;
        }
    }

    public IEnumerable<ValueDescriptor> Entries2
    {
        get
        {
            if (!IsEnabled2)
                return Enumerable.Empty<ValueDescriptor>();

            // Returns a snapshot copy, so callers can enumerate while other threads keep adding.
            return entries.ToArray();
        }
    }

    public bool HasEntries
    {
        // Short-circuits before reading the queue, which is null when disabled.
        get { return IsEnabled2 && entries.Count != 0; }
    }

    public bool IsClosed
    {
        get { return false; }
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(27371), new object[] { Capacity, Category, Sink, IsEnabled2 });
    }

    public static IExecutionContext Create(int capacity, string category, ILogSink logger, IRetryPolicy retryPolicy)
    {
        // This overload always creates a disabled log, so nothing is recorded.
        return Create(capacity, category, logger, false, retryPolicy);
    }

    public static IExecutionContext Create(int capacity, string category, ILogSink logger, bool enabled, IRetryPolicy retryPolicy)
    {
        return new MessageLog(capacity, category, retryPolicy, enabled, logger);
    }
}
