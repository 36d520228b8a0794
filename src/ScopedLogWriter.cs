/*
 * Forwards log entries to a replaceable inner writer, filling in a default type and event id and
 * dropping entries below the inner writer's level. ContextLogWriter instances made from it carry
 * their own type, event id, optional prefix and nesting flag, and send writes back through the
 * owner's WriteCore and WriteDataCore. A scope from Suspend makes low-level data writes log only a
 * formatted message without the buffer.
 */
using System;
using System.Diagnostics;

#nullable enable

internal class ScopedLogWriter : LogWriterBase, Rebex.ILogWriter, ILogSink {
    /// <summary>
    /// Parameterless instance with no inner writer; its Level reads Off and its writes are dropped
    /// until Inner is set.
    /// </summary>
    private static readonly ScopedLogWriter defaultInstance = new ScopedLogWriter();

    private readonly Type defaultType;
    private readonly int defaultEventId;

    private bool isSuspended;
    private Rebex.ILogWriter? inner;
    private bool enabled;

    public Rebex.ILogWriter? Inner {
        get { return inner; }
        set { inner = value; }
    }

    public Type DefaultType {
        get { return defaultType; }
    }

    public int DefaultEventId {
        get { return defaultEventId; }
    }

    public static ILogSink Default {
        get { return defaultInstance; }
    }

    public bool IsSuspended {
        get { return isSuspended; }
    }

    public bool Enabled {
        get { return enabled; }
        set { enabled = value; }
    }

    public Rebex.LogLevel Level {
        get {
            var writer = Inner;
            if (writer != null) {
                return writer.Level;
            }

            return Rebex.LogLevel.Off;
        }
    }

    Rebex.LogLevel Rebex.ILogWriter.Level {
        get => Level;
        // Setting the level through the interface always throws, because the level comes from the
        // inner writer.
        set => throw new InvalidOperationException(StringLookup.GetString(127886));
    }


    private ScopedLogWriter() {
    }

    public ScopedLogWriter(Type type, int? eventId, Rebex.ILogWriter? innerWriter = null) {
        Inner = innerWriter;
        defaultType = type;
        // A null event id becomes 0, so later writes always have a concrete id to fall back to.
        defaultEventId = eventId ?? 0;
    }


    public void Write(Rebex.LogLevel level, string area, string message) {
        WriteCore(level, null, null, area, message);
    }

    /// <summary>
    /// This explicit overload ignores the objectType and objectId it is given and uses the defaults
    /// instead.
    /// </summary>
    void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message) {
        WriteCore(level, null, null, area, message);
    }

    public void Write(Rebex.LogLevel level, string area, string message, byte[] buffer, int offset, int length) {
        WriteDataCore(level, null, null, area, message, buffer, offset, length);
    }

    void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer,
        int offset, int length) {
        WriteDataCore(level, null, null, area, message, buffer, offset, length);
    }

    private void WriteCore(Rebex.LogLevel level, Type? type, int? eventId, string area, string message) {
        var writer = Inner;
        // An entry is written only when its level is at or above the inner writer's level; a null
        // type or event id falls back to the defaults.
        if (writer != null && writer.Level <= level) {
            writer.Write(level, type ?? defaultType, eventId ?? defaultEventId, area, message);
        }
    }


    private void WriteDataCore(Rebex.LogLevel level, Type? type, int? eventId, string area, string message, byte[] buffer, int offset, int length) {
        var writer = Inner;
        if (writer == null || writer.Level > level) {
            return;
        }

        // While suspended, data entries at or below Debug are logged as a message formatted from
        // the trimmed text and the length argument, without the buffer contents.
        if (isSuspended && level <= Rebex.LogLevel.Debug) {
            message = StringUtilities.Format(StringLookup.GetString(127922), message.TrimEnd(), length);
            writer.Write(level, type ?? defaultType, eventId ?? defaultEventId, area, message);
            return;
        }

        writer.Write(level, type ?? defaultType, eventId ?? defaultEventId, area, message, buffer, offset, length);
    }

    public IDisposable Suspend(bool suspend) {
        // No scope is created when suspend is false or Enabled is true; a default NoOpDisposable
        // is returned so callers can dispose the result either way.
        if (!suspend || Enabled) {
            return default(NoOpDisposable);
        }

        // SuppressionScope throws if the writer is already suspended, so scopes cannot nest.
        return new SuppressionScope(this);
    }

    public Rebex.ILogWriter CreateWriter() {
        // Every factory returns a ContextLogWriter bound to this owner; the type-taking variants
        // fall back to the defaults for nulls.
        return new ContextLogWriter(this, defaultType, defaultEventId, null, false);
    }

    public Rebex.ILogWriter CreateWriterForType(Type? type, int? eventId) {
        return new ContextLogWriter(this, type ?? defaultType, eventId ?? defaultEventId, null, false);
    }

    public Rebex.ILogWriter CreateWriterWithPrefix(string prefix) {
        return new ContextLogWriter(this, defaultType, defaultEventId, prefix, false);
    }

    public Rebex.ILogWriter CreateWriterWithNesting() {
        return new ContextLogWriter(this, defaultType, defaultEventId, null, true);
    }

    public LogWriterBase CreateSubWriter(Type? type, int? eventId) {
        return new ContextLogWriter(this, type ?? defaultType, eventId ?? defaultEventId, null, false);
    }

    private class SuppressionScope : IDisposable {
        private readonly ScopedLogWriter owner;

        public SuppressionScope(ScopedLogWriter writer) {
            // An overlapping suspension is rejected; Dispose clears the flag unconditionally.
            if (writer.isSuspended) throw new InvalidOperationException(StringLookup.GetString(130138));

            owner = writer;
            owner.isSuspended = true;
        }

        public void Dispose() {
            owner.isSuspended = false;
        }
    }

    /// <summary>
    /// Has no inner writer of its own: its level comes from the owner, and its writes go through
    /// the owner's core methods with this writer's type and event id.
    /// </summary>
    private class ContextLogWriter : LogWriterBase, Rebex.ILogWriter, ILogSink {
        private readonly ScopedLogWriter owner;
        private readonly Type type;
        private readonly int eventId;

        private readonly string? prefix;
        private readonly bool nested;

        public ContextLogWriter(ScopedLogWriter owner, Type type, int eventId, string? prefix, bool nested) {
            this.owner = owner;
            this.type = type;
            this.eventId = eventId;
            this.prefix = prefix;
            this.nested = nested;
        }

        public Rebex.LogLevel Level {
            get { return owner.Level; }
        }

        Rebex.LogLevel Rebex.ILogWriter.Level {
            get { return owner.Level; }
            set { ((Rebex.ILogWriter)owner).Level = value; }
        }


        public void Write(Rebex.LogLevel level, string area, string message) {
            if (Prepare(ref level, ref message)) {
                owner.WriteCore(level, type, eventId, area, message);
            }
        }

        void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message) {
            Write(level, area, message);
        }

        public void Write(Rebex.LogLevel level, string area, string message, byte[] buffer, int offset, int length) {
            if (Prepare(ref level, ref message)) {
                owner.WriteDataCore(level, type, eventId, area, message, buffer, offset, length);
            }
        }

        void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message,
            byte[] buffer, int offset, int length) {
            Write(level, area, message, buffer, offset, length);
        }

        /// <summary>
        /// For a nested writer, Error is demoted to Info before the level check, so the demoted
        /// level decides whether the entry passes; the prefix is added only to entries that pass.
        /// </summary>
        private bool Prepare(ref Rebex.LogLevel level, ref string message) {
            if (level == Rebex.LogLevel.Error && nested) {
                level = Rebex.LogLevel.Info;
            }

            if (owner.Level > level) return false;

            if (prefix != null) message = prefix + message;
            return true;
        }
    }
}
