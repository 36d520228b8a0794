/*
 * Holds file system options (read, write and delete permission, link following, caching and a log
 * writer) in a snapshot object kept behind an atomic reference. Every setter copies the current
 * snapshot, changes the copy and offers it to TryUpdate, on the condition that the stored snapshot
 * is still the one that was copied. CreateLocked gives an object whose snapshot rejects every
 * later setter with FileSystemException. A static Default instance, held in its own atomic
 * reference, starts with all options off.
 */
using System;

internal sealed class FileSystemSettings
{
    /// <summary>
    /// Readers take whichever snapshot is current, and writers only ever swap in a new one. Because
    /// of this, a reader never sees a half-applied change.
    /// </summary>
    private readonly AtomicReference<SettingsSnapshot> _settings = new AtomicReference<SettingsSnapshot>();

    /// <summary>
    /// Starts unlocked, with every flag false and no log writer.
    /// </summary>
    public FileSystemSettings()
    {
        Rebex.ILogWriter logWriter = null;
        SettingsSnapshot settings = new SettingsSnapshot(false, false, false, false, false, logWriter, false);

        _settings.Exchange(settings);
    }

    /// <summary>
    /// Used only by CreateLocked: it copies each value from the given snapshot and sets the lock
    /// state as requested.
    /// </summary>
    private FileSystemSettings(SettingsSnapshot settings, bool makeLock)
    {
        var s = new SettingsSnapshot(
            settings.AllowRead,
            settings.AllowWrite,
            settings.AllowDelete,
            settings.FollowLinks,
            settings.UseCache,
            settings.LogWriter,
            makeLock);

        _settings.Exchange(s);
    }

    public bool AllowWrite
    {
        get { return Settings.AllowWrite; }

        set
        {
            Update(s =>
            {
                s.AllowWrite = value;
                return s;
            });
        }
    }

    public bool AllowRead
    {
        get { return Settings.AllowRead; }

        set
        {
            Update(s =>
            {
                s.AllowRead = value;
                return s;
            });
        }
    }

    public bool AllowDelete
    {
        get { return Settings.AllowDelete; }

        set
        {
            Update(s =>
            {
                s.AllowDelete = value;
                return s;
            });
        }
    }

    public bool FollowLinks
    {
        get { return Settings.FollowLinks; }

        set
        {
            Update(s =>
            {
                s.FollowLinks = value;
                return s;
            });
        }
    }

    internal bool UseCache
    {
        get { return Settings.UseCache; }

        set
        {
            Update(s =>
            {
                s.UseCache = value;
                return s;
            });
        }
    }

    public Rebex.ILogWriter LogWriter
    {
        get { return Settings.LogWriter; }

        set
        {
            Update(s =>
            {
                s.LogWriter = value;
                // Setting a writer also turns caching on, and setting null turns it off. This
                // overrides whatever UseCache held before.
                s.UseCache = value != null;
                return s;
            });
        }
    }

    public static FileSystemSettings Default
    {
        get { return _default.Value; }
        set
        {
            // A null assignment is ignored, so this setter can never make Default null.
            if (value == null)
                return;

            _default.Exchange(value);
        }
    }

    private SettingsSnapshot Settings
    {
        get { return _settings.Value; }
    }

    /// <summary>
    /// If the snapshot is already locked, this instance is returned unchanged. Otherwise a new
    /// instance holds a locked copy, and this instance stays unlocked and editable.
    /// </summary>
    internal FileSystemSettings CreateLocked()
    {
        var s = _settings.Value;
        if (!s.IsLocked)
            return new FileSystemSettings(_settings.Value, true);

        return this;
    }

    private void Update(Func<SettingsSnapshot, SettingsSnapshot> update)
    {
        SettingsSnapshot oldSettings = Settings;
        SettingsSnapshot newSettings;

        // Throws before anything is copied when this instance is locked, so every public setter on
        // a locked object fails.
        oldSettings.EnsureUnlocked();
        // The copy constructor always produces an unlocked snapshot, so the update delegate can
        // assign fields on it without touching the snapshot that other readers still hold.
        newSettings = new SettingsSnapshot(oldSettings);
        newSettings = update(newSettings);

        // The condition compares the stored snapshot with oldSettings by reference. The shown code
        // makes no second attempt, whatever TryUpdate returns.
        _settings.TryUpdate(newSettings, (current, proposed) => object.ReferenceEquals(current, oldSettings));
    }

    private static readonly AtomicReference<FileSystemSettings> _default = new AtomicReference<FileSystemSettings>(new FileSystemSettings());

    /// <summary>
    /// A mutable value holder whose setters all refuse changes once IsLocked is true. The lock can
    /// only be set through the constructor.
    /// </summary>
    private class SettingsSnapshot
    {
        private const string LOCKED_EXCEPTION_MESSAGE = "FileSystemSettings are locked.";

        private bool _useCache;
        private bool _allowDelete;
        private bool _allowWrite;
        private bool _followLinks;
        private bool _allowRead;
        private Rebex.ILogWriter _logWriter;

        /// <summary>
        /// The copy drops the lock state and always starts unlocked, which is what Update relies
        /// on.
        /// </summary>
        public SettingsSnapshot(SettingsSnapshot settings) :
            this(
                settings.AllowRead,
                settings.AllowWrite,
                settings.AllowDelete,
                settings.FollowLinks,
                settings.UseCache,
                settings.LogWriter,
                false)
        { }

        public SettingsSnapshot(
            bool allowRead,
            bool allowWrite,
            bool allowDelete,
            bool followLinks,
            bool useCache,
            Rebex.ILogWriter logWriter,
            bool makeLock)
        {
            AllowRead = allowRead;
            AllowWrite = allowWrite;
            AllowDelete = allowDelete;
            FollowLinks = followLinks;
            UseCache = useCache;
            LogWriter = logWriter;

            // IsLocked is assigned last, because each property setter above calls EnsureUnlocked
            // and would throw if the lock were already on.
            IsLocked = makeLock;
        }

        public bool AllowRead
        {
            get
            {
                return _allowRead;
            }

            set
            {
                EnsureUnlocked();
                _allowRead = value;
            }
        }

        public bool AllowWrite
        {
            get
            {
                return _allowWrite;
            }

            set
            {
                EnsureUnlocked();
                _allowWrite = value;
            }
        }

        public bool AllowDelete
        {
            get
            {
                return _allowDelete;
            }

            set
            {
                EnsureUnlocked();
                _allowDelete = value;
            }
        }

        public bool FollowLinks
        {
            get
            {
                return _followLinks;
            }

            set
            {
                EnsureUnlocked();
                _followLinks = value;
            }
        }

        public bool UseCache
        {
            get
            {
                return _useCache;
            }

            set
            {
                EnsureUnlocked();
                _useCache = value;
            }
        }

        public Rebex.ILogWriter LogWriter
        {
            get
            {
                return _logWriter;
            }

            set
            {
                EnsureUnlocked();
                _logWriter = value;
            }
        }

        public bool IsLocked { get; private set; }

        public void EnsureUnlocked()
        {
            if (IsLocked)
                throw new Rebex.IO.FileSystem.FileSystemException(StringLookup.GetString(37847));
        }
    }
}
