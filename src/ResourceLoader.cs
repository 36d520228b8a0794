using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Rebex;

using Rebex.Security.Cryptography;
using Rebex.Net;

/// <summary>
/// Provides information about a user account.
/// </summary>
internal abstract class ResourceLoader : NamedItem {

    private string name5;
    private ServerProtocol kind;

    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceLoader" /> class.
    /// </summary>
    /// <param name="name">The name of the user.</param>
    /// <param name="type">The type of the user.</param>
    public ResourceLoader(string name, string type)
        : this(name, type, ServerProtocol.Sftp) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceLoader" /> class.
    /// </summary>
    /// <param name="name">The name of the user.</param>
    /// <param name="type">The type of the user.</param>
    /// <param name="isAnyUser">Is a <see cref="ServerProtocol.Shell" /> pseudo (wildcard) account.</param>
    internal ResourceLoader(string name, string type, ServerProtocol isAnyUser)
        : base(name) {
        this.Name5 = type;
        this.Kind = isAnyUser;
    }

    /// <summary>
    /// Gets type of the user.
    /// </summary>
    /// <value>
    /// The type of the user.
    /// </value>
    public string Name5 {
        get { return this.name5; }
        private set { this.name5 = value; }
    }

    /// <summary>
    /// Gets wildcard account indicator.
    /// </summary>
    /// <value>
    /// Is this wildcard account?
    /// </value>
    public ServerProtocol Kind {
        get { return this.kind; }
        private set { this.kind = value; }
    }

    /// <summary>
    /// Computes the identifier.
    /// </summary>
    /// <returns>
    ///     <c>22</c>.
    /// </returns>
    public override int ComputeId() {
        return 22;
    }

    /// <summary>
    /// Maps the transport's account to its access mode, falling back to Denied when the account is
    /// not a UserHomeAccount, so a missing or foreign account never gains access.
    /// </summary>
    internal static TransferDirection GetKeyKind(ISshTransport context) {
        UserHomeAccount user = context.Account as UserHomeAccount;
        return user == null ? TransferDirection.None : user.AccessMode;
    }

    /// <summary>
    /// Initializes a new instance of the user object for the given user.
    /// </summary>
    /// <param name="context">Operation context.</param>
    /// <returns>
    /// New user object for the given user or null.
    /// </returns>
    internal abstract ISshWriter ResolveSource(ISshTransport context, out string errorMessage);

    /// <summary>
    /// Creates a session handler for the given server.
    /// </summary>
    protected internal override SessionHandlerBase CreateSession(ServerHost sender) {
        return new SshServerHost(sender);
    }

    /// <summary>
    /// Opens a stream for the given account.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="user">The user.</param>
    /// <param name="language">The language.</param>
    /// <returns>Raw stream.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public System.IO.Stream OpenStream(ProtocolHost sender, UserHomeAccount connection, string user = null, string language = null) {
        // The connection is required because LoadContext reads its name and home account, whereas
        // a null sender is replaced by a default ProtocolHost below.
        if (connection == null) {
            throw new ArgumentNullException(StringLookup.GetString(115254));
        }
        sender = sender ?? new ProtocolHost();

        // No thread context or session is passed, so this context has neither a server host nor a
        // ThreadSession behind it.
        var context = new LoadContext(sender, this, null, null, connection);
        string message;
        ISshWriter host = this.ResolveSource(context, out message);
        // A null source means the loader refused the account; the loader's message, when present,
        // is appended after a separator to the thrown text.
        if (host == null) {
            throw new InvalidOperationException(StringLookup.GetString(121341) + (message == null ? "" : StringLookup.GetString(28892) + message));
        }

        // The stream is created before Attach so that the writer holds it when Start calls OnOpen
        // with it.
        var stream = new QueuedStream(host, language);
        host.Attach(stream, user);
        // Start must come after Attach, because Start hands the attached stream to OnOpen and only
        // then marks the writer as started.
        host.Start();

        return stream;
    }
}

/// <summary>
/// Provides information about a filesys root user account.
/// </summary>
internal class FileLoader : ResourceLoader {

/// <summary>
/// Root account: it is built with the root-account kind, so the encoding is looked up for that
/// kind.
/// </summary>
public FileLoader()
    : base(StringLookup.GetString(121313), StringLookup.GetString(121244),
        ServerProtocol.Sftp) {
}

    /// <summary>
    /// Initializes a new instance of the user object for the given user.
    /// </summary>
    /// <param name="context">Operation context.</param>
    /// <returns>
    /// New user object for the given user or null.
    /// </returns>
    internal override ISshWriter ResolveSource(ISshTransport context, out string errorMessage) {
        // Fails in two distinct ways: without a file system it returns null with no message, while
        // a missing required item returns null with a message.
        errorMessage = null;
        IFileSystem session = context.GetFileSystem();
        if (session == null) {
            return null;
        }
        // The session is only created if this item exists in the opened file system.
        ItemInfo fileProvider = session.GetItemInfo(StringLookup.GetString(24508));
        if (fileProvider == null) {
            errorMessage = StringLookup.GetString(121239);
            return null;
        }

        return new SftpRequestHandler(context, session);
    }
}

/// <summary>
/// Provides information about a wildcard user account.
/// </summary>
internal class KeyLoader : ResourceLoader {

/// <summary>
/// Parameterless form builds the wildcard account with the Any kind, while the protected form lets
/// subclasses supply their own kind.
/// </summary>
public KeyLoader()
    : base(StringLookup.GetString(28296), StringLookup.GetString(24306), ServerProtocol.Shell) {
}

    internal KeyLoader(string name, string type, ServerProtocol isAnyUser)
        : base(name, type, isAnyUser) {
    }

    /// <summary>
    /// Initializes a new instance of the user object for the given user.
    /// </summary>
    /// <param name="context">Operation context.</param>
    /// <returns>
    /// New user object for the given user or null.
    /// </returns>
    internal override ISshWriter ResolveSource(ISshTransport context, out string errorMessage) {
        // This loader never fails; an unrecognised account still gets a session, only with Denied
        // access.
        errorMessage = null;
        // get user context
        TransferDirection userContext = ResourceLoader.GetKeyKind(context);
        return new TransferSession(context, userContext);
    }
}

/// <summary>
/// Provides information about a visitor user account.
/// </summary>
[Browsable(false)]
[EditorBrowsable(EditorBrowsableState.Never)]
internal class DefaultKeyLoader : KeyLoader {
/// <summary>
/// Shares the wildcard loader's type string and behaviour but carries the visitor kind, which
/// selects a different encoding.
/// </summary>
public DefaultKeyLoader()
    : base(StringLookup.GetString(121264), StringLookup.GetString(24306),
        ServerProtocol.Scp) {
}
}

/// <summary>
/// Provides information about a CDN account.
/// </summary>
internal class NullLoader : ResourceLoader {
    public NullLoader()
        : base(StringLookup.GetString(121260), StringLookup.GetString(120886),
            ServerProtocol.Tunneling) {
    }

    /// <summary>
    /// Initializes a new instance of the user object for the given user.
    /// </summary>
    /// <param name="context">Operation context.</param>
    /// <returns>
    /// New user object for the given user or null.
    /// </returns>
    internal override ISshWriter ResolveSource(ISshTransport context, out string errorMessage) {
        // This loader always refuses, so OpenStream for it always throws
        // InvalidOperationException.
        errorMessage = null;
        return null;
    }
}
