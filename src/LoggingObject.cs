/*
 * Base class that gives each derived object an id from a static counter and a ScopedLogWriter
 * tagged with its type and id. It routes plain, formatted and byte logging through that writer.
 * The writer is built from the DefaultLogWriter current at construction, and LogWriter reads or
 * replaces its inner writer per instance. SetLastStatus stores a resolved license value that
 * WriteLogEntry later passes to LogWriterBase with the type and id. The IPropertyStore members
 * expose the writer's Enabled flag under one property name.
 */
using System;
using System.Threading;
using Rebex;

/// <summary>
/// Implements a basic logging functionality.
/// </summary>
/// <threadsafety static="false" instance="false" />
internal abstract class LoggingObject : ILoggable, IPropertyStore
{
    private const string SensitiveDataPropertyName = "LogSensitiveData";
    private string logName;
    private string logCategory;
    private int logPriority;
    private Choice license;
    private static int instanceCounter;
    private readonly int instanceId;
    private readonly ScopedLogWriter source;
    private static ILogWriter defaultLogWriter;
    /// <summary>
    ///    Gets a value indicating whether this logger is enabled.
    /// </summary>    
    public abstract bool IsLoggingEnabled { get; }

    public abstract bool IsSensitiveDataEnabled { get; }

    internal ScopedLogWriter Source
    {
        get { return this.source; }
    }

    public static ILogWriter DefaultLogWriter
    {
        // Read once per instance, in the constructor.
        get { return LoggingObject.defaultLogWriter; }
        set { LoggingObject.defaultLogWriter = value; }
    }

    /// <summary>
    ///    Gets a name of this inner logger instance.
    /// </summary>    
    public virtual string LogName
    {
        get { return this.logName; }
        protected set { this.logName = value; }
    }

    public virtual string LogCategory
    {
        get { return this.logCategory; }
        protected set { this.logCategory = value; }
    }

    public virtual int LogPriority
    {
        get { return this.logPriority; }
        protected set { this.logPriority = value; }
    }
    /// <summary>
    ///    Gets a <see cref="ILogWriter"></see> object.
    /// </summary>    
    public virtual ILogWriter LogWriter
    {
        get { return this.source.Inner; }
        set { this.source.Inner = value; }
    }

    protected internal int InstanceId
    {
        get { return this.instanceId; }
    }

    internal void SetLastStatus(ProviderInfo info)
    {
        this.license = LicenseValidator.ResolveLicense(info);
    }

    internal void WriteLogEntry(ProviderInfo info)
    {
        // Uses the value stored by SetLastStatus; before that call, the default Choice value is
        // passed.
        LogWriterBase.LogMessage(this.LogWriter, info, new Nullable<Choice>(this.license), this.GetType(), this.InstanceId);
    }

    protected LoggingObject()
    {
        // Interlocked.Increment keeps ids unique when objects are created on several threads; the
        // first id is 1.
        this.instanceId = Interlocked.Increment(ref LoggingObject.instanceCounter);
        this.source = new ScopedLogWriter(this.GetType(), new Nullable<int>(this.instanceId), LoggingObject.DefaultLogWriter);
    }

    internal void LogMessage(LogLevel level, string source, string text)
    {
        this.Source.Write(level, source, text);
    }

    internal void LogFormatted(LogLevel level, string source, string text, params object[] args)
    {
        LoggerExtensions.LogFormat(this.Source, level, source, text, args);
    }

    internal void LogBytes(LogLevel level, string source, string label, byte[] array, int offset, int count)
    {
        this.Source.Write(level, source, label, array, offset, count);
    }

    object IPropertyStore.GetProperty(string name)
    {
        if (name == StringLookup.GetString(31508))
            return this.Source.Enabled;

        // Any other name throws InvalidOperationException.
        throw new InvalidOperationException(StringLookup.GetString(31491));
    }

    void IPropertyStore.SetProperty(string name, object value)
    {
        if (name == StringLookup.GetString(31508))
        {
            // The value is unboxed to bool, so a non-bool value throws InvalidCastException and
            // null throws NullReferenceException.
            this.Source.Enabled = (bool)value;
            return;
        }

        throw new InvalidOperationException(StringLookup.GetString(31491));
    }
}
