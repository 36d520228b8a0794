/// <summary>
/// Runs a command whose work is done by a supplied delegate, inside a terminal session. The handler
/// receives the argument array and a SessionLogger built for this session, and its return value
/// becomes the exit status. An exception from the handler becomes an error line on the terminal and
/// status 127. The Standard* properties expose the base class's streams.
/// </summary>
internal class CommandTask : TerminalSessionBase {
    private readonly ISshSession session;
    private readonly string name;
    private readonly string[] arguments;
    private readonly ISshTransport transport;
    private readonly string currentDirectory;
    private readonly IFileSystem fileSystem;
    private string errorMessage;
    private int exitCode;
    private SessionLogger logger;
    private System.Func<string[], SessionLogger, int> handler;

    public CommandTask(ISshSession session, string name, string[] arguments, System.Func<string[], SessionLogger, int> handler) : base(session) {
        this.session = session;
        this.name = name;
        this.arguments = arguments;
        transport = session.Transport;
        this.handler = handler;
        currentDirectory = session.CurrentDirectory;
        fileSystem = session.FileSystem;
        // Created once per task with the working directory captured at construction.
        logger = new SessionLogger(this, transport, session.HasTerminal, currentDirectory);
    }

    protected override void Execute() {
        try {
            exitCode = handler(arguments, logger);
        } catch (System.Exception ex) {
            // Spaces, newlines and periods are trimmed from the end of the message before it is
            // joined with the command name.
            errorMessage = StringLookup.GetString(129293) + name + StringLookup.GetString(129282) + ex.Message.TrimEnd(new char[] { ' ', '\n', '.' });
            exitCode = 127;
        }
        if (errorMessage != null) {
            WriteLine(StringLookup.GetString(28806), new object[] { name, errorMessage });
            // Keeps a reported error from ending with status 0.
            if (exitCode == 0) {
                exitCode = 127;
            }
        }
        SetExitStatus(exitCode);
    }

    public System.IO.Stream StandardInput {
        get {
            return InputStream;
        }
    }

    public System.IO.Stream StandardOutput {
        get {
            return OutputStream;
        }
    }

    public System.IO.Stream StandardError {
        get {
            return ErrorStream;
        }
    }
}
