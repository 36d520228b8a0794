/*
 * Exposes one user's session settings to the SSH layer and reads them from the server when it is a
 * ProtocolHost. Without such a host it uses UTF-8, returns default option values, gives no file
 * system, runs no commands, reports no errors and writes no log.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Rebex.Net;

/// <summary>
/// Provides the user context of this application.
/// </summary>
internal class LoadContext : ISshTransport {

    /// <summary>
    /// Each instance takes the next value of a shared counter that is incremented atomically, so
    /// the first instance gets 1.
    /// </summary>
    private int id = NextId();
    private readonly string userName;
    private readonly ProtocolHost host;
    private readonly ResourceLoader loader;
    private readonly SshServerHost serverHost;
    private readonly ThreadSession session;
    private readonly UserHomeAccount account;
    private readonly Encoding encoding;
    /// <summary>
    /// The server logger.
    /// </summary>
    private readonly Rebex.ILogWriter logWriter;
    private static int lastId;

    public int Id {
        get { return this.id; }
    }

    public LoadContext(ServerHost server, ResourceLoader loader, SshServerHost serverHost, ThreadSession session, UserAccount account) {
        this.host = server as ProtocolHost;
        this.loader = loader;
        this.serverHost = serverHost;
        this.session = session;
        // The account is converted once and kept; the user name comes from the account as passed
        // in.
        this.account = UserHomeAccount.FromAccount(account);
        this.userName = account.Name;
        if (this.host == null) {
            this.encoding = Encoding.UTF8;
        } else {
            this.encoding = this.host.GetEncoding(loader.Kind);
            // logWriter is set only when a host exists, so otherwise Log does nothing.
            this.logWriter = this.host.LogWriter;
        }
    }

    public static int NextId() {
        return Interlocked.Increment(ref LoadContext.lastId);
    }

    T0 ISshTransport.GetOption<T0>(ConnectionPhase key, T0 defaultValue) {
        if (this.host != null) {
            // Only string and bool options are looked up; any other type, a null name or a missing
            // flag returns defaultValue.
            if (typeof(T0) == typeof(string)) {
                string str = this.host.GetServerName(key);
                if (str != null) {
                    return (T0)(object)str;
                }
            }
            else if (typeof(T0) == typeof(bool)) {
                bool? flag = this.host.GetOptionalFlag(key);
                if (flag.HasValue) {
                    // A bool? that has a value boxes as a plain bool, so the cast to T0 succeeds.
                    return (T0)(object)flag;
                }
            }
        }
        return defaultValue;
    }
    IFileSystem ISshTransport.GetFileSystem() {
        return (this.host == null ? null : this.account.OpenFileSystem(this.host, this.session, this));
    }

    string ISshTransport.GetHomeDirectory() {
        return this.account.GetAlias();
    }

    string ISshTransport.UserName {
        get { return this.userName; }
    }

    object ISshTransport.Account {
        get { return this.account.GetRootAccount(); }
    }

    /// <summary>
    /// Returns false without a host or when no handler takes the event; exitCode carries the
    /// event's exit code once a handler runs.
    /// </summary>
    bool ISshTransport.TryExecuteCommand(ISshSession session, ILogSink2 log, string command, CommandLineParser parser, out int exitCode, out ISshChannel channel) {
        // Both outputs are set first so that every return leaves them defined; a failed attempt
        // reports exit code 0 and no channel.
        exitCode = 0;
        channel = null;
        if (this.host == null) {
            return false;
        }
        string[] args;
        if (parser == null) {
            // A null parser means no arguments, not an error.
            args = new string[0];
        }
        else {
            args = parser.AllTokens.ToArray();
        }
        var arg = new ExecuteCommandEventArgs(this.account.GetRootAccount(), command, args, this.session, log);
        if (!this.host.RaiseErrorOccurred(this.session, arg)) {
            return false;
        }
        exitCode = arg.ExitCode;
        // A handler turns the command into a CommandTask channel, which counts as success whatever
        // Executed says.
        if (arg.Handler != null) {
            channel = new CommandTask(session, command, args, arg.Handler);
            return true;
        }
        return arg.Executed;
    }

    System.Text.Encoding ISshTransport.GetEncoding() {
        return this.encoding;
    }

    /// <summary>
    /// Raises the host's error event; without a host the error is not reported.
    /// </summary>
    void ISshTransport.ReportError(ISshStream stream, System.Exception ex) {
        if (this.host == null) {
            return;
        }
        this.host.InvokeErrorOccurred(this.session, this.loader.GetType(), ex);
    }

    void ISshTransport.Log(Rebex.LogLevel logLevel, string message, params object[] args) {
        // A message is written only when the writer's level does not exceed the message's level.
        if (this.logWriter == null || this.logWriter.Level > logLevel) {
            return;
        }
        // The loader's type and name and the session id tag the entry, and args are applied to
        // message through FormatOptional.
        this.logWriter.Write(logLevel, this.loader.GetType(), this.session.SessionId, this.loader.Name, StringUtilities.FormatOptional(message, args));
    }
}
