/*
 * Stores user accounts with a salted keyed SHA-256 hash of the password and checks passwords
 * against it. Derived copies share the salt and hash and remember their source as root.
 * UserHomeAccount adds a file system, root path, alias and access mode; its constructors all
 * converge on one internal constructor. SetFileSystem validates and stores the file system and
 * root under a lock, and OpenFileSystem reads that pair under the same lock to build an SFTP
 * client wrapper.
 */
using System;
using System.IO;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;

public class UserAccount
{
    /// <summary>
    /// One algorithm serves both storing and verifying, so the two always agree.
    /// </summary>
    private const HashingAlgorithmId PasswordHashAlgorithm = HashingAlgorithmId.SHA256;
    /// <summary>
    /// Null for accounts built from a name and password; the copy constructor sets it to the
    /// source, which GetRootAccount returns.
    /// </summary>
    private readonly UserAccount _root;
    private readonly byte[] _salt;
    private readonly byte[] _passwordHash;
    private string _name;

    public string Name
    {
        get
        {
            return _name;
        }
        private set
        {
            _name = value;
        }
    }

    internal UserAccount GetRootAccount()
    {
        return _root ?? this;
    }

    /// <summary>
    /// Creates an account.
    /// </summary>
    /// <param name="name">Case sensitive account name.</param>
    /// <param name="password">Case sensitive password; only its salted hash is stored.</param>
    public UserAccount(string name, string password)
    {
        if (name == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(25719));
        }
        Name = name;
        // A null password leaves salt and hash null, so VerifyPassword rejects every password.
        // Otherwise a fresh 64-byte random salt keys the hash, so equal passwords store different
        // hashes.
        if (password != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(password);
            using (HashComputer2 hash = new HashComputer2(PasswordHashAlgorithm))
            {
                _salt = FeatureFlags2.GetRandomBytes(64);
                hash.State = ChannelMode.Hmac;
                hash.SetKey(_salt);
                _passwordHash = hash.ComputeHash(data);
            }
        }
    }

    /// <summary>
    /// Copies share the source's name, salt and hash arrays, so they accept the same passwords.
    /// </summary>
    internal UserAccount(UserAccount source)
    {
        _root = source;
        Name = source.Name;
        _salt = source._salt;
        _passwordHash = source._passwordHash;
    }

    public bool VerifyPassword(string password)
    {
        // Recomputes the keyed hash with the stored salt and compares it byte by byte with the
        // stored hash, returning false at the first difference.
        if (password == null) return false;
        if (_passwordHash == null) return false;
        byte[] data = Encoding.UTF8.GetBytes(password);
        using (HashComputer2 hash = new HashComputer2(PasswordHashAlgorithm))
        {
            hash.State = ChannelMode.Hmac;
            hash.SetKey(_salt);
            byte[] computed = hash.ComputeHash(data);
            for (int i = 0; i < computed.Length; i++)
            {
                if (_passwordHash[i] != computed[i]) return false;
            }
            return true;
        }
    }

    public override string ToString()
    {
        return Name;
    }
}

public class UserHomeAccount : UserAccount
{
    private IFileSystem _fileSystem;
    private string _rootPath;
    private string _alias;
    private TransferDirection _accessMode;

    public UserHomeAccount(string name, string password) : this(name, password, (string)null, (string)null, TransferDirection.Default)
    {
    }

    public UserHomeAccount(string name, string password, string homePath) : this(name, password, homePath, (string)null, TransferDirection.Default)
    {
    }

    public UserHomeAccount(string name, string password, ResourceNodeBase fileSystem, string rootPath) : this(name, password, fileSystem, rootPath, (string)null, TransferDirection.Default)
    {
    }

    public UserHomeAccount(string name, string password, TransferDirection mode) : this(name, password, (string)null, (string)null, mode)
    {
    }

    public UserHomeAccount(string name, string password, string homePath, TransferDirection mode) : this(name, password, homePath, (string)null, mode)
    {
    }

    public UserHomeAccount(string name, string password, ResourceNodeBase fileSystem, string rootPath, TransferDirection mode) : this(name, password, fileSystem, rootPath, (string)null, mode)
    {
    }

    public UserHomeAccount(string name, string password, string homePath, string alias) : this(name, password, (ResourceNodeBase)null, homePath, alias, TransferDirection.Default)
    {
    }

    public UserHomeAccount(string name, string password, ResourceNodeBase fileSystem, string rootPath, string alias) : this(name, password, fileSystem, rootPath, alias, TransferDirection.Default)
    {
    }

    internal UserHomeAccount(string name, string password, string homePath, string alias, TransferDirection mode) : this(name, password, (ResourceNodeBase)null, homePath, alias, mode)
    {
    }

    private readonly object _sync = new object();

    /// <summary>
    /// Without a root path no file system or alias is set, leaving AccessMode None and GetAlias at
    /// its default.
    /// </summary>
    internal UserHomeAccount(string name, string password, ResourceNodeBase fileSystem, string rootPath, string alias, TransferDirection mode) : base(name, password)
    {
        if (rootPath != null)
        {
            SetFileSystem(fileSystem, rootPath);
            // A null or empty alias becomes the looked-up default; otherwise one looked-up string
            // is replaced by another, and the default is prepended when missing at the start.
            _alias = string.IsNullOrEmpty(alias) ? StringLookup.GetString(24508) : alias.Replace(StringLookup.GetString(27968), StringLookup.GetString(24508));
            if (!_alias.StartsWith(StringLookup.GetString(24508)))
            {
                _alias = StringLookup.GetString(24508) + _alias;
            }
        }
        // Only Default, None and Both are accepted; any other value throws after the file system
        // has already been validated and stored.
        switch (mode)
        {
            case TransferDirection.Default:
            case TransferDirection.None:
            case TransferDirection.Both:
                _accessMode = mode;
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(118012), mode, StringLookup.GetString(118002));
        }
    }

    private UserHomeAccount(UserAccount account) : base(account)
    {
    }

    /// <summary>
    /// Returns the same object when it already is a home account; otherwise a copy with no root
    /// path, for which OpenFileSystem returns null.
    /// </summary>
    internal static UserHomeAccount FromAccount(UserAccount account)
    {
        UserHomeAccount homeAccount = account as UserHomeAccount;
        if (homeAccount == null)
        {
            homeAccount = new UserHomeAccount(account);
        }
        return homeAccount;
    }

    /// <summary>
    /// Checks that a local home path is rooted, not a bare leading-slash path and an existing directory, and returns its full form.
    /// </summary>
    private static string NormalizeLocalPath(string path)
    {
        if (path == null) return null;
        // Rejects relative paths; paths with the looked-up prefix also need a looked-up separator
        // at index 2 or later that is not the last character; the expanded path must be an
        // existing directory.
        if (!Path.IsPathRooted(path))
        {
            throw new ArgumentException(StringLookup.GetString(117914));
        }
        bool startsWithFrontSlash = path.StartsWith(StringLookup.GetString(28030));
        if (startsWithFrontSlash)
        {
            int separatorIndex = path.IndexOf(StringLookup.GetString(27968), 2);
            if (separatorIndex < 0 || separatorIndex == path.Length - 1)
            {
                throw new ArgumentException(StringLookup.GetString(39861), StringLookup.GetString(117894));
            }
        }
        path = Path.GetFullPath(path);
        if (!FileHelper.DirectoryExists(path))
        {
            throw new ArgumentException(StringLookup.GetString(117942), StringLookup.GetString(117894));
        }
        return path;
    }

    public void SetFileSystem(ResourceNodeBase fileSystem, string rootPath = null)
    {
        IFileSystem api = null;
        // Without a file system object a local root path is required and normalised, and api stays
        // null so OpenFileSystem later falls back to host.CreateApi().
        if (fileSystem == null)
        {
            if (rootPath == null)
            {
                throw new ArgumentException(StringLookup.GetString(118110), StringLookup.GetString(118047));
            }
            rootPath = NormalizeLocalPath(rootPath);
        }
        else
        {
            rootPath = rootPath ?? StringLookup.GetString(24508);
            IFactory factory = fileSystem;
            if (factory != null)
            {
                // Both services are required: the root path joined to the tree name must exist,
                // and the connection context supplies the API. Missing services leave api null and
                // throw InvalidOperationException.
                INodeTree tree = factory.GetService<INodeTree>();
                IConnectionContext context = factory.GetService<IConnectionContext>();
                if (tree != null && context != null)
                {
                    NodePath nodePath = new NodePath(tree.Name + StringLookup.GetString(29297) + rootPath);
                    if (!((ITreeQuery)tree).Exists(nodePath))
                    {
                        throw new ArgumentException(StringLookup.GetString(117942), StringLookup.GetString(117894));
                    }
                    api = context.Api;
                }
            }
            if (api == null)
            {
                throw new InvalidOperationException(StringLookup.GetString(118038));
            }
        }
        // Both fields change under one lock, so OpenFileSystem never pairs one root path with
        // another file system.
        lock (_sync)
        {
            _fileSystem = api;
            _rootPath = rootPath;
        }
    }

    internal IFileSystem OpenFileSystem(ProtocolHost host, ThreadSession session, ISshTransport transport)
    {
        IFileSystem fileSystem;
        string rootPath;
        lock (_sync)
        {
            fileSystem = _fileSystem;
            rootPath = _rootPath;
        }
        // No root path means no file system; a null stored API is replaced by host.CreateApi(),
        // and if that is null too the result is null.
        if (rootPath == null) return null;
        if (fileSystem == null)
        {
            fileSystem = host.CreateApi();
            if (fileSystem == null) return null;
        }
        return new LoggingSftpClient(host, session, fileSystem, rootPath, this, transport);
    }

    internal string GetAlias()
    {
        return _alias ?? StringLookup.GetString(24508);
    }

    internal TransferDirection AccessMode
    {
        get
        {
            // Without a root path access is None whatever the mode; Default means Both.
            TransferDirection mode = _accessMode;
            if (_rootPath == null) return TransferDirection.None;
            if (mode == TransferDirection.Default) return TransferDirection.Both;
            return mode;
        }
    }
}
