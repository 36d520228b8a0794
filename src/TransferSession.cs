/// <summary>
/// Runs one command session over an SSH channel, linking the two through in-memory pipes. Data from
/// the peer goes through Write into a 131072-byte input pipe that the session reads via
/// GetInputStream. The output and error streams are created on first request, each with a
/// 16384-byte pipe and a background thread that pumps it to the channel. activePumps and exitCode
/// are shared under syncRoot, so whichever of the last pump and the session's Completed handler
/// finishes last closes the channel with the exit code. Attach must run before Start, Write,
/// CloseInput and Close, since they use the session and input pipe it creates.
/// </summary>
internal class TransferSession : ISshWriter, ISshSession
{
    private System.Threading.Thread errorThread;
    private System.Threading.Thread outputThread;
    private bool aborted;
    private bool inputClosed;
    private string terminalType;
    private int terminalColumns;
    private int terminalRows;
    private readonly IFileSystem fileSystem;
    private string workingDirectory;
    private readonly System.Collections.Generic.Dictionary<string, string> properties;
    /// <summary>
    /// Milliseconds Close waits for the session to stop before aborting it.
    /// </summary>
    private const int StopTimeout = 1000;
    private const int AbortTimeout = 1000;
    private readonly object syncRoot = new object();
    private readonly ISshTransport transport;
    private readonly TransferDirection direction;
    private PipeBuffer inputBuffer;
    private System.IO.Stream inputWriter;
    private System.IO.Stream inputReader;
    private PipeBuffer outputBuffer;
    private PipeBuffer errorBuffer;
    /// <summary>
    /// Number of pump threads still running; it is changed and read only under syncRoot.
    /// </summary>
    private int activePumps;
    /// <summary>
    /// Stays null until the session completes; a pump that finishes last uses it to decide whether
    /// to close the channel.
    /// </summary>
    private int? exitCode;
    private ISshStream channel;
    private TerminalWriter terminal;
    private ISshChannel session;
    /// <summary>
    /// The child channel RunChannel is running, or null; Close stops it before the session.
    /// </summary>
    private ISshChannel process;
    public ISshTransport Transport
    {
        get
        {
            return this.transport;
        }
    }
    string ISshWriter.TransportName
    {
        get
        {
            return StringLookup.GetString(24306);
        }
    }
    int ISshWriter.MaxPacketSize
    {
        get
        {
            return this.inputBuffer.WritableCount;
        }
    }
    ISshStream ISshSession.Stream
    {
        get
        {
            return this.channel;
        }
    }

    public TransferSession(ISshTransport transport, TransferDirection direction)
    {
        this.transport = transport;
        this.direction = direction;
        // A transport without a file system gets a stub, so FileSystem is never null.
        fileSystem = transport.GetFileSystem();
        if (fileSystem == null)
        {
            fileSystem = new FileSystemStub();
        }
        workingDirectory = transport.GetHomeDirectory();
        properties = new System.Collections.Generic.Dictionary<string, string>();
        // The home directory is stored before the check below, so this property keeps it even when
        // the working directory falls back.
        properties[StringLookup.GetString(108420)] = workingDirectory;
        ItemInfo item;
        item = fileSystem.GetItemInfo(workingDirectory);
        // A home path that does not exist or is not a directory is replaced by a fixed path as the
        // working directory.
        if (item == null || item.ItemType != Rebex.IO.ItemType.Directory)
        {
            workingDirectory = StringLookup.GetString(24508);
        }
        properties[StringLookup.GetString(108479)] = this.transport.UserName;
        properties[StringLookup.GetString(108474)] = this.transport.GetOption<string>(ConnectionPhase.Icon, StringLookup.GetString(108468));
        properties[StringLookup.GetString(108463)] = this.transport.GetOption<string>(ConnectionPhase.HostName, StringLookup.GetString(18399));
        properties[StringLookup.GetString(108454)] = workingDirectory;
        properties[StringLookup.GetString(108450)] = this.transport.GetOption<string>(ConnectionPhase.SystemName, StringLookup.GetString(130025));
        properties[StringLookup.GetString(106587)] = this.transport.GetOption<string>(ConnectionPhase.Parameters, StringLookup.GetString(106577));
    }
    void ISshWriter.SetTerminal(string type, int columns, int rows)
    {
        terminalType = type;
        terminalColumns = columns;
        terminalRows = rows;
        UpdateTerminal();
    }
    /// <summary>
    /// Terminal settings may come before Attach, so they are stored and applied once a TerminalWriter
    /// exists.
    /// </summary>
    private void UpdateTerminal()
    {
        if (terminal == null)
        {
            return;
        }
        terminal.SetTerminal(terminalType, terminalColumns, terminalRows);
        // The terminal type and size are also mirrored into the environment properties as strings.
        properties[StringLookup.GetString(106573)] = terminalType;
        properties[StringLookup.GetString(106568)] = terminalColumns.ToString();
        properties[StringLookup.GetString(106560)] = terminalRows.ToString();
    }
    void ISshWriter.Attach(ISshStream stream, string command)
    {
        channel = stream;
        properties[StringLookup.GetString(130619)] = channel.ClientVersion;
        // The free space of the 131072-byte input pipe is MaxPacketSize; a read that frees space
        // in a full pipe reopens the channel window through OnDataRead.
        inputBuffer = new PipeBuffer(131072);
        inputBuffer.SpaceFreed += new System.EventHandler(OnDataRead);
        inputWriter = inputBuffer.Writer;
        inputReader = inputBuffer.Reader;
        // The session is created only once, even if Attach runs again.
        if (session == null)
        {
            if (command != null)
            {
                transport.Log(Rebex.LogLevel.Debug, StringLookup.GetString(106527), new object[] { command });
            }
            else
            {
                transport.Log(Rebex.LogLevel.Debug, StringLookup.GetString(106619), new object[0]);
            }
            session = new CommandSession(this, command);
        }
        // A TerminalWriter is created only if SetTerminal ran before Attach; a later call only
        // stores the values, because UpdateTerminal returns early while terminal is null.
        if (terminalType != null)
        {
            terminal = new TerminalWriter(this);
            UpdateTerminal();
        }
    }
    void ISshWriter.Start()
    {
        // The handler is attached before Start, so a session that completes at once is still
        // handled.
        session.Completed += new System.EventHandler(OnSessionExited);
        session.Start();
    }
    System.IO.Stream ISshSession.GetInputStream()
    {
        return this.inputReader;
    }
    System.IO.Stream ISshSession.GetOutputStream()
    {
        lock (syncRoot)
        {
            // The first call creates the pipe and its pump thread and counts it in activePumps;
            // later calls return the same writer.
            if (outputBuffer == null)
            {
                activePumps++;
                outputBuffer = new PipeBuffer(16384);
                outputThread = new System.Threading.Thread(new System.Threading.ThreadStart(PumpOutput));
                outputThread.IsBackground = true;
                outputThread.Name = System.Threading.Thread.CurrentThread.Name + StringLookup.GetString(106555);
                outputThread.Start();
            }
            return outputBuffer.Writer;
        }
    }
    System.IO.Stream ISshSession.GetErrorStream()
    {
        lock (syncRoot)
        {
            if (errorBuffer == null)
            {
                activePumps++;
                errorBuffer = new PipeBuffer(16384);
                errorThread = new System.Threading.Thread(new System.Threading.ThreadStart(PumpError));
                errorThread.IsBackground = true;
                errorThread.Name = System.Threading.Thread.CurrentThread.Name + StringLookup.GetString(106541);
                errorThread.Start();
            }
            return errorBuffer.Writer;
        }
    }
    private void OnDataRead(object sender, System.EventArgs e)
    {
        channel.AdjustWindow();
    }
    /// <summary>
    /// Copies one pipe to the channel until the pipe ends or is disposed. A null dataType sends
    /// normal data through Write4; any other value sends extended data of that type through Write3.
    /// </summary>
    private void PumpData(int? dataType, System.IO.Stream source)
    {
        byte[] buffer = new byte[16384];
        try
        {
            while (true)
            {
                int count;
                try
                {
                    // ObjectDisposedException means the pipe was closed, and it ends pumping just
                    // like end of stream.
                    count = source.Read(buffer, 0, buffer.Length);
                }
                catch (System.ObjectDisposedException)
                {
                    break;
                }
                if (count == 0)
                {
                    break;
                }
                // Each chunk is retried until it is fully written, and started marks when this
                // chunk began, for the timeouts below.
                int started = System.Environment.TickCount;
                int offset = 0;
                while (true)
                {
                    int written;
                    if (dataType.HasValue)
                    {
                        written = channel.Write3(dataType.Value, buffer, offset, count);
                    }
                    else
                    {
                        written = channel.Write4(buffer, offset, count);
                    }
                    if (written == count)
                    {
                        break;
                    }
                    // A partial write moves the window forward: 16384 bytes with 10000 accepted
                    // leaves offset 10000 and count 6384 for the next try.
                    offset += written;
                    count -= written;
                    // Close sets aborted, which drops the rest of this chunk; reading still
                    // continues until the pipe ends.
                    if (aborted)
                    {
                        break;
                    }
                    int elapsed = System.Environment.TickCount - started;
                    // After 180000 ms on a single chunk, the rest of it is dropped and logged.
                    if (elapsed > 180000)
                    {
                        transport.Log(Rebex.LogLevel.Info, StringLookup.GetString(106528), new object[0]);
                        break;
                    }
                    // When nothing was accepted, the thread sleeps 1 ms and retries, but after
                    // 5000 ms with the channel closed the chunk is dropped.
                    if (written == 0)
                    {
                        if (elapsed > 5000 && channel.IsClosed)
                        {
                            transport.Log(Rebex.LogLevel.Info, StringLookup.GetString(106737), new object[0]);
                            break;
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }
            }
            bool last;
            int? code;
            // The decrement and the exitCode snapshot happen together under syncRoot, so only one
            // of this pump and OnSessionExited closes the channel.
            lock (syncRoot)
            {
                activePumps--;
                last = activePumps == 0;
                code = exitCode;
            }
            if (last)
            {
                // The last pump sends EOF, but it closes the channel only if the session has
                // already exited; otherwise OnSessionExited closes it.
                channel.SendEof();
                if (code.HasValue)
                {
                    channel.Close(code);
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any failure while pumping is reported to the transport with the channel rather than
            // escaping the thread.
            transport.ReportError(channel, ex);
        }
    }
    void ISshWriter.Write(byte[] data, int offset, int count)
    {
        CoreUtilities.ValidateBufferRange(data, offset, count);
        // inputWriter also serves as the lock for inputClosed, so data arriving after CloseInput
        // or Close is dropped and no Write reaches a closed stream.
        lock (inputWriter)
        {
            if (!inputClosed)
            {
                inputWriter.Write(data, offset, count);
            }
        }
    }
    void ISshWriter.CloseInput()
    {
        lock (inputWriter)
        {
            inputClosed = true;
        }
        inputWriter.Close();
    }
    /// <summary>
    /// Shuts down in order: block further input, stop any child channel and the session, wait up to
    /// StopTimeout, close all pipes, then abort whatever did not stop in time.
    /// </summary>
    void ISshWriter.Close()
    {
        lock (inputWriter)
        {
            inputClosed = true;
            aborted = true;
        }
        inputWriter.Close();
        // This is copied to a local because RunChannel sets process back to null in its finally
        // block.
        ISshChannel running = process;
        if (running != null)
        {
            running.Stop();
        }
        session.Stop();
        bool exited = session.Wait(StopTimeout);
        inputBuffer.Close();
        lock (syncRoot)
        {
            if (outputBuffer != null)
            {
                outputBuffer.Close();
            }
            if (errorBuffer != null)
            {
                errorBuffer.Close();
            }
        }
        if (!exited)
        {
            if (running != null)
            {
                running.Abort();
            }
            session.Abort();
        }
    }
    /// <summary>
    /// Runs when the session completes: closing the pipe writers ends the pumps' input, and the
    /// exit code is recorded for a pump that finishes later.
    /// </summary>
    private void OnSessionExited(object sender, System.EventArgs e)
    {
        bool last;
        lock (syncRoot)
        {
            if (outputBuffer != null)
            {
                outputBuffer.Writer.Close();
            }
            if (errorBuffer != null)
            {
                errorBuffer.Writer.Close();
            }
            exitCode = new int?(session.ExitCode);
            last = activePumps == 0;
        }
        if (last)
        {
            // Here no pump is running, so this handler closes the channel itself.
            channel.Close(new int?(session.ExitCode));
        }
    }
    string ISshSession.CurrentDirectory
    {
        get
        {
            return this.workingDirectory;
        }
        set
        {
            workingDirectory = value;
            // Changing the directory also updates the matching environment property.
            properties[StringLookup.GetString(108454)] = value;
        }
    }
    IFileSystem ISshSession.FileSystem
    {
        get
        {
            return this.fileSystem;
        }
    }
    System.Collections.Generic.Dictionary<string, string> ISshSession.Environment
    {
        get
        {
            return this.properties;
        }
    }
    TerminalWriter ISshSession.Terminal
    {
        get
        {
            return this.terminal;
        }
    }
    bool ISshSession.HasTerminal
    {
        get
        {
            return terminalType != null;
        }
    }
    bool ISshSession.IsCommandEnabled(string command)
    {
        // Only TransferDirection.Both allows every command; any other direction allows just one
        // fixed command.
        if (direction == TransferDirection.Both)
        {
            return true;
        }
        return command == StringLookup.GetString(115994);
    }
    /// <summary>
    /// Runs a child channel synchronously with no timeout and exposes it through process while it
    /// runs, so Close can stop or abort it.
    /// </summary>
    int ISshSession.RunChannel(ISshChannel child)
    {
        try
        {
            process = child;
            child.Start();
            child.Wait(-1);
            return child.ExitCode;
        }
        finally
        {
            process = null;
        }
    }
    private void PumpOutput()
    {
        // A null data type sends standard output as normal channel data.
        PumpData(default(int?), outputBuffer.Reader);
    }
    private void PumpError()
    {
        // Error output goes out as extended data type 1, SSH's stderr.
        PumpData(new int?(1), errorBuffer.Reader);
    }
}
