/// <summary>
/// Runs a command shell over SSH, either for one supplied command line or as an interactive loop
/// that prompts, reads and executes lines. The constructor reads host name, system name, prompt
/// template and greeting from transport options once. Execute passes each line to RunCommandLine.
/// That method splits the line at unquoted ';' into commands and offers each one first to the
/// transport's TryExecuteCommand hook. If the hook declines, it dispatches enabled names through a
/// static name-to-index table that is built on first use. Commands that yield a channel, such as
/// ScpSink or FileCommand, run through session.RunChannel. Each command's status is written back
/// into a session environment variable.
/// </summary>
internal class CommandSession : TerminalSessionBase {
    /// <summary>
    /// Shared by every instance and filled by GetCommandIndexes on first use; maps a command name
    /// to the case number used by the switch in RunCommandLine.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, int> commandIndexes;
    private readonly ISshSession session;
    private readonly string command;
    private readonly ISshTransport transport;
    private readonly IFileSystem fileSystem;
    private readonly PathSyntax pathSyntax;
    private readonly string hostName;
    private readonly string systemName;
    private readonly string prompt;
    private readonly string greeting;
    /// <summary>
    /// Only changes how RunCommandLine logs a line (a prefix and suffix are trimmed); the text that
    /// gets parsed and run is unaffected.
    /// </summary>
    private bool stripCommandWrapper;

    public CommandSession(ISshSession session, string command) : base(session) {
        this.session = session;
        this.command = command;
        transport = session.Transport;
        fileSystem = session.FileSystem;
        pathSyntax = fileSystem.GetPathSyntax();
        // Each option falls back to a built-in text when the transport has no value configured.
        hostName = transport.GetOption<string>(ConnectionPhase.HostName, StringLookup.GetString(18399));
        systemName = transport.GetOption<string>(ConnectionPhase.SystemName, StringLookup.GetString(130025));
        // Three replacements are applied to the prompt template once, here; WritePrompt later
        // formats it with three arguments: user name, host name and current directory.
        prompt = transport.GetOption<string>(ConnectionPhase.Prompt, StringLookup.GetString(129941)).Replace(StringLookup.GetString(129967), StringLookup.GetString(15504)).Replace(StringLookup.GetString(129956), StringLookup.GetString(115801)).Replace(StringLookup.GetString(115797), StringLookup.GetString(115783));
        // The hint is only added when the command mapped to case 5 in the command table is enabled
        // for this session; otherwise an empty hint is formatted into the default greeting.
        string helpHint = session.IsCommandEnabled(StringLookup.GetString(115779)) ? StringLookup.GetString(115838) : "";
        // Sessions with and without a terminal read different greeting options; the default in
        // both cases is formatted from systemName and the hint.
        ConnectionPhase greetingKey = session.HasTerminal ? ConnectionPhase.TerminalGreeting : ConnectionPhase.PlainGreeting;
        greeting = transport.GetOption<string>(greetingKey, StringUtilities.Format(StringLookup.GetString(115726), new object[] { systemName, helpHint }));
        // An empty configured greeting becomes null, so Execute writes no greeting line at all
        // rather than a blank one.
        if (greeting == string.Empty) {
            greeting = null;
        }
        string wrapper;
        // TryGetValue leaves wrapper null when the variable is missing, so the check below is
        // skipped and logging stays unchanged.
        session.Environment.TryGetValue(StringLookup.GetString(130619), out wrapper);
        if (wrapper != null && wrapper.StartsWith(StringLookup.GetString(130608))) {
            stripCommandWrapper = true;
        }
    }

    protected override void Execute() {
        try {
            // The first key is the same variable that RunCommandLine overwrites with each
            // command's status, so it has a value before any command runs.
            session.Environment[StringLookup.GetString(39998)] = StringLookup.GetString(125152);
            session.Environment[StringLookup.GetString(125152)] = StringLookup.GetString(115771);
            int exitCode;
            // A command supplied with the request runs once without greeting or prompt, and the
            // session ends with the status of its last command.
            if (command != null) {
                RunCommandLine(command, out exitCode);
                SetExitStatus(exitCode);
                return;
            }
            ISshChannel channel;
            // With no command, the transport hook may take over the whole shell. If it returns a
            // channel, that channel runs; otherwise its exit code ends the session. The built-in
            // loop only starts when the hook declines.
            if (transport.TryExecuteCommand(session, this, StringLookup.GetString(115767), null, out exitCode, out channel)) {
                if (channel != null) {
                    session.RunChannel(channel);
                } else {
                    SetExitStatus(exitCode);
                }
                return;
            }
            if (greeting != null) {
                WriteLine(greeting, new object[0]);
            }
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            while (true) {
                WritePrompt();
                line.Length = 0;
                while (true) {
                    string input = ReadLine();
                    // Null means the input has ended; Execute returns at once, so the closing line
                    // below is not written.
                    if (input == null) {
                        return;
                    }
                    // An empty line ends collection. At the start of a prompt it leaves the line
                    // empty and re-prompts; after a continuation it runs what was gathered so far.
                    if (input.Length == 0) {
                        break;
                    }
                    line.Append(input);
                    // A trailing backslash continues the line: it is removed, a continuation
                    // marker is written, and the next input is appended. For example, "echo a\"
                    // followed by "b" runs "echo ab".
                    if (line[line.Length - 1] != '\\') {
                        break;
                    }
                    line.Remove(line.Length - 1, 1);
                    Write(StringLookup.GetString(115764), new object[0]);
                }
                if (line.Length == 0) {
                    continue;
                }
                // RunCommandLine returns false only for command case 9, which leaves the loop and
                // writes the closing line.
                if (!RunCommandLine(line.ToString(), out exitCode)) {
                    break;
                }
            }
            WriteLine(StringLookup.GetString(115761), new object[0]);
        } catch (ErrorCodeException ex) {
            transport.Log(Rebex.LogLevel.Info, StringLookup.GetString(115744), new object[] { ex.Message });
        }
    }

    private void WritePrompt() {
        // Without a Host from the base class, no prompt is written at all.
        if (Host == null) {
            return;
        }
        string path = session.CurrentDirectory;
        // Paths over 32 characters keep the first 14 and last 15 characters around a marker. For a
        // 40-character path, that keeps characters 0–13 and 25–39.
        if (path.Length > 32) {
            path = path.Substring(0, 14) + StringLookup.GetString(115907) + path.Substring(path.Length - 15);
        }
        Write(prompt, new object[] { transport.UserName, hostName, path });
    }

    private static System.Collections.Generic.Dictionary<string, int> GetCommandIndexes() {
        if (commandIndexes == null) {
            // The empty name maps to 0, so a blank segment such as the text between ";;" counts as
            // handled with status 0. The capacity of 29 matches indexes 0–28. Entries that have no
            // case in the switch fall to default and are reported as not found.
            System.Collections.Generic.Dictionary<string, int> table = new System.Collections.Generic.Dictionary<string, int>(29);
            table.Add("", 0);
            table.Add(StringLookup.GetString(116088), 1);
            table.Add(StringLookup.GetString(116084), 2);
            table.Add(StringLookup.GetString(116080), 3);
            table.Add(StringLookup.GetString(23424), 4);
            table.Add(StringLookup.GetString(115779), 5);
            table.Add(StringLookup.GetString(116076), 6);
            table.Add(StringLookup.GetString(116072), 7);
            table.Add(StringLookup.GetString(116065), 8);
            table.Add(StringLookup.GetString(115994), 9);
            table.Add(StringLookup.GetString(115989), 10);
            table.Add(StringLookup.GetString(129389), 11);
            table.Add(StringLookup.GetString(129392), 12);
            table.Add(StringLookup.GetString(129385), 13);
            table.Add(StringLookup.GetString(129382), 14);
            table.Add(StringLookup.GetString(129376), 15);
            table.Add(StringLookup.GetString(129306), 16);
            table.Add(StringLookup.GetString(129379), 17);
            table.Add(StringLookup.GetString(129300), 18);
            table.Add(StringLookup.GetString(115986), 19);
            table.Add(StringLookup.GetString(115980), 20);
            table.Add(StringLookup.GetString(115971), 21);
            table.Add(StringLookup.GetString(115968), 22);
            table.Add(StringLookup.GetString(116026), 23);
            table.Add(StringLookup.GetString(116020), 24);
            table.Add(StringLookup.GetString(116014), 25);
            table.Add(StringLookup.GetString(116008), 26);
            table.Add(StringLookup.GetString(116005), 27);
            table.Add(StringLookup.GetString(116191), 28);
            commandIndexes = table;
        }
        return commandIndexes;
    }

    /// <summary>
    /// Returns false only when case 9 is reached. Otherwise it returns true, and exitCode holds the
    /// status of the last command that ran, or 0 for an empty line.
    /// </summary>
    private bool RunCommandLine(string commandLine, out int exitCode) {
        string logged = commandLine;
        // Trimming applies to the logged copy only; commandLine itself is parsed unchanged.
        if (stripCommandWrapper) {
            string prefix = StringLookup.GetString(115967);
            string suffix = StringLookup.GetString(115864);
            if (logged.EndsWith(suffix)) {
                logged = logged.Substring(0, logged.Length - suffix.Length);
            }
            if (logged.StartsWith(prefix)) {
                logged = logged.Substring(prefix.Length);
            }
            transport.Log(Rebex.LogLevel.Info, StringLookup.GetString(115887), new object[] { logged });
        } else {
            transport.Log(Rebex.LogLevel.Info, StringLookup.GetString(116047), new object[] { logged });
        }
        System.Text.StringBuilder argumentText = new System.Text.StringBuilder();
        int position = 0;
        exitCode = 0;
        // Each pass of this loop extracts and runs one command, advancing position past its
        // arguments and their terminating ';'.
        while (position < commandLine.Length) {
            // Leading spaces are skipped. The name ends at the first space or the first ';',
            // whichever comes first.
            while (position < commandLine.Length && commandLine[position] == ' ') {
                position++;
            }
            int end = commandLine.IndexOf(' ', position);
            int semicolon = commandLine.IndexOf(';', position);
            // The earlier of the two delimiters wins. In "pwd;ls" there is no space, so the name
            // ends at ';' (index 3) and is "pwd". In "cd x;pwd" the space (index 2) comes first,
            // so the name is "cd".
            if (end < 0 || (semicolon >= 0 && semicolon < end)) {
                end = semicolon;
            }
            if (end < 0) {
                end = commandLine.Length;
            }
            string name = commandLine.Substring(position, end - position);
            bool inQuotes = false;
            argumentText.Length = 0;
            // Skips the delimiter. When that delimiter was ';', the loop condition stops at once,
            // so the command has no arguments.
            position = end + 1;
            // Collects argument text up to an unquoted ';' or the end of the line; quote
            // characters are kept in the text and toggle inQuotes.
            while (position < commandLine.Length && commandLine[end] != ';') {
                char c = commandLine[position];
                position++;
                bool stop = false;
                switch (c) {
                case '"':
                    inQuotes = !inQuotes;
                    argumentText.Append(c);
                    break;
                case ';':
                    stop = !inQuotes;
                    break;
                default:
                    argumentText.Append(c);
                    break;
                }
                if (stop) {
                    break;
                }
            }
            int status = 0;
            // The same text is parsed twice, with the last flag differing: built-in commands use
            // expanded, while the transport hook receives raw.
            CommandLineParser expanded = new CommandLineParser(argumentText, session.Environment, true);
            CommandLineParser raw = new CommandLineParser(argumentText, session.Environment, false);
            ISshChannel channel = null;
            // The hook gets first chance at every command, including names that match built-ins.
            if (!transport.TryExecuteCommand(session, this, name, raw, out status, out channel)) {
                string requestedName = name;
                // A disabled command is treated like an unknown one, but the message reports the
                // name as typed, kept in requestedName.
                if (!session.IsCommandEnabled(name)) {
                    name = null;
                }
                bool handled = false;
                int commandIndex;
                if (name != null && GetCommandIndexes().TryGetValue(name, out commandIndex)) {
                    handled = true;
                    switch (commandIndex) {
                    case 0:
                        break;
                    case 1:
                    case 2:
                        // Cases 1 and 2 only create the channel here; it runs after the switch,
                        // and its result becomes the status.
                        channel = new ScpSink(session, expanded);
                        break;
                    case 3:
                        PrintEnvironment(expanded);
                        break;
                    case 4:
                        Echo(expanded);
                        break;
                    case 5:
                        WriteLine(StringLookup.GetString(116183), new object[0]);
                        WriteLine(StringLookup.GetString(116163), new object[0]);
                        WriteLine(StringLookup.GetString(116201), new object[0]);
                        WriteLine(StringLookup.GetString(116117), new object[0]);
                        WriteLine(StringLookup.GetString(116158), new object[0]);
                        WriteLine(StringLookup.GetString(116138), new object[0]);
                        WriteLine(StringLookup.GetString(116309), new object[0]);
                        break;
                    case 6:
                        WriteLine(session.CurrentDirectory, new object[0]);
                        break;
                    case 7:
                        WriteLine(session.Transport.UserName, new object[0]);
                        break;
                    case 8:
                        WriteLine(StringLookup.GetString(116295), new object[0]);
                        break;
                    case 9:
                        // Returns before exitCode and the status variable are updated, so they
                        // keep the previous command's values, and any commands after it on the
                        // same line are not run.
                        return false;
                    case 10:
                        status = ChangeDirectory(expanded);
                        break;
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                        // One channel type serves cases 11–18; the command name is passed along so
                        // FileCommand receives it.
                        channel = new FileCommand(session, name, expanded);
                        break;
                    case 19:
                        WriteLine(systemName, new object[0]);
                        break;
                    case 20:
                        WriteLine(hostName, new object[0]);
                        break;
                    // Table entries without a case here land in default and get the not-found
                    // handling below.
                    default:
                        handled = false;
                        break;
                    }
                }
                if (!handled) {
                    WriteLine(StringLookup.GetString(116289), new object[] { requestedName });
                    // Unknown, disabled and unhandled names all end with status 127.
                    status = 127;
                }
            }
            if (channel != null) {
                // A channel's own result replaces whatever status was set above.
                status = session.RunChannel(channel);
            }
            exitCode = status;
            // Written after every command, so later commands and the hook can read the previous
            // status.
            session.Environment[StringLookup.GetString(39998)] = status.ToString();
        }
        return true;
    }

    private void PrintEnvironment(CommandLineParser arguments) {
        // Any argument suppresses the listing; only a bare call prints one formatted line per
        // environment key.
        if (arguments.Arguments.Count != 0) {
            return;
        }
        foreach (string key in session.Environment.Keys) {
            WriteLine(StringLookup.GetString(116255), new object[] { key, session.Environment[key] });
        }
    }

    private void Echo(CommandLineParser arguments) {
        // The separator is written between arguments, not before the first. The final newline is
        // always written, so no arguments gives an empty line.
        for (int index = 0; index < arguments.Arguments.Count; index++) {
            string argument = arguments.Arguments[index];
            if (index > 0) {
                Write(StringLookup.GetString(28892), new object[0]);
            }
            Write(argument, new object[0]);
        }
        WriteLine("", new object[0]);
    }

    private int ChangeDirectory(CommandLineParser arguments) {
        try {
            string path;
            // No argument means the transport's home directory; otherwise only the first argument
            // is used, combined with the current directory. Further arguments are ignored.
            if (arguments.Arguments.Count == 0) {
                path = transport.GetHomeDirectory();
            } else {
                path = pathSyntax.Combine(session.CurrentDirectory, arguments.Arguments[0]);
            }
            ItemInfo item = fileSystem.GetItemInfo(path);
            // A missing item or a non-directory leaves CurrentDirectory unchanged and returns
            // status 1.
            if (item == null || item.ItemType != Rebex.IO.ItemType.Directory) {
                WriteLine(StringLookup.GetString(116247), new object[0]);
                return 1;
            }
            session.CurrentDirectory = pathSyntax.Combine(path, StringLookup.GetString(129905) + item.Name);
        } catch (System.Exception ex) {
            WriteLine(ex.Message, new object[0]);
            return 127;
        }
        return 0;
    }
}
