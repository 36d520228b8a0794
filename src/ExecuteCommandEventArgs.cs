using System;

/// <summary>
/// Provides data for the command received event.
/// </summary>
/// <remarks>
/// <para>Use the <see cref="Write" />,
/// <see cref="WriteLine" />,
/// <see cref="WriteFormat" />,
/// <see cref="WriteLineFormat" />
/// or <see cref="Flush" />
/// to respond to the command received.</para>
/// </remarks>
public class ExecuteCommandEventArgs : EventArgs
{
    UserAccount transport;
    string command;
    string[] arguments;
    /// <summary>
    /// Only meant to run when no response method was called, so setting it has no effect once the
    /// handler has written output.
    /// </summary>
    Func<string[], SessionLogger, int> handler;
    ThreadSession session;
    ILogSink2 channel;
    /// <summary>
    /// Defaults to zero when the handler never sets it.
    /// </summary>
    int exitCode;
    /// <summary>
    /// Set by every response method below, whether or not any text is written; stays false until
    /// one of them is called.
    /// </summary>
    bool executed;

    /// <summary>
    /// Gets the client session.
    /// </summary>
    public ThreadSession Session
    {
        get { return session; }
    }

    /// <summary>
    /// Gets the role of the user.
    /// </summary>
    public UserAccount Transport
    {
        get { return transport; }
    }

    /// <summary>
    /// Gets the requested command (unchanged).
    /// </summary>
    public string Command
    {
        get { return command; }
    }

    /// <summary>
    /// Gets the arguments of the command.
    /// </summary>
    public string[] Arguments
    {
        get { return arguments; }
    }

    /// <summary>
    /// Gets or sets the command handler which will be used if the command is not processed
    /// by the event handler.
    /// </summary>
    public Func<string[], SessionLogger, int> Handler
    {
        get { return handler; }
        set { handler = value; }
    }

    /// <summary>
    /// Gets or sets the (response) exit code of the command.
    /// </summary>
    public int ExitCode
    {
        get { return exitCode; }
        set { exitCode = value; }
    }

    /// <summary>
    /// Gets a value indicating whether one of the Respond-type methods was called.
    /// </summary>
    internal bool Executed
    {
        get { return executed; }
        private set { executed = value; }
    }

    /// <summary>
    /// Responds to the command by displaying the provided message to the client.
    /// </summary>
    /// <param name="message">The message to display to the client.</param>
    public void Write(object message)
    {
        // The flag is set before the write, so it is already true if the channel throws.
        this.executed = true;
        this.channel.Write(message);
    }

    /// <summary>
    /// Responds to the command by displaying the provided message to the client and adds a
    /// line break.
    /// </summary>
    /// <param name="message"></param>
    public void WriteLine(object message)
    {
        this.executed = true;
        this.channel.WriteLine(message);
    }

    /// <summary>
    /// Responds to the command by displaying the provided message to the client using the specified <paramref name="format" /> for the message text.
    /// </summary>
    /// <param name="format">A format String.</param>
    /// <param name="arg">A List of Object to format.</param>
    public void WriteFormat(string format, params object[] arg)
    {
        this.executed = true;
        // The format and arguments are passed unchanged to the channel, which does the formatting.
        this.channel.Write(format, arg);
    }

    /// <summary>
    /// Responds to the command by displaying the provided message to the client using the specified <paramref name="format" /> for the message text.
    /// A line break is added to the end of the message.
    /// </summary>
    /// <param name="format">A format String.</param>
    /// <param name="arg">A List of Object to format.</param>
    public void WriteLineFormat(string format, params object[] arg)
    {
        this.executed = true;
        this.channel.WriteLine(format, arg);
    }

    /// <summary>
    /// Terminates the line in progress.
    /// </summary>
    public void Flush()
    {
        this.executed = true;
        // Writes only a line break, yet still counts as a response and marks the command as
        // handled.
        this.channel.WriteLine();
    }

    /// <summary>
    /// The channel is stored without a null check; the response methods fail if it is null.
    /// </summary>
    internal ExecuteCommandEventArgs(UserAccount role, string command, string[] args, ThreadSession session, ILogSink2 channel)
    {
        this.transport = role;
        this.command = command;
        // The array is stored as given, not copied; changes made through Arguments are visible to
        // later consumers.
        this.arguments = args;
        this.session = session;
        this.channel = channel;
    }
}
