using System;
using System.Text;

/// <summary>
/// Per-connection services for sessions. GetOption returns defaultValue when no value is set for
/// the option.
/// </summary>
internal interface ISshTransport
{
	T GetOption<T>(ConnectionPhase option, T defaultValue);

	IFileSystem GetFileSystem();

	string GetHomeDirectory();

	/// <summary>
	/// The signed-in account.
	/// </summary>
	object Account
	{
		get;
	}

	string UserName
	{
		get;
	}

	/// <summary>
	/// On a false return, check exitCode. The channel is set only when the call returns true.
	/// </summary>
	bool TryExecuteCommand(ISshSession session, ILogSink2 log, string command, CommandLineParser parser, out int exitCode, out ISshChannel channel);

	Encoding GetEncoding();

	void ReportError(ISshStream stream, Exception error);

	/// <summary>
	/// Composite format string with args at the given level.
	/// </summary>
	void Log(Rebex.LogLevel level, string format, params object[] args);
}
