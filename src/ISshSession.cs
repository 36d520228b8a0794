/*
 * A shell-like session for running commands, with a transport, a file system, a working directory,
 * an environment, an optional terminal and standard streams.
 */
using System.Collections.Generic;
using System.IO;

internal interface ISshSession
{
	ISshTransport Transport
	{
		get;
	}

	ISshStream Stream
	{
		get;
	}

	IFileSystem FileSystem
	{
		get;
	}

	/// <summary>
	/// The only settable property, so commands can move the working directory.
	/// </summary>
	string CurrentDirectory
	{
		get;
		set;
	}

	Dictionary<string, string> Environment
	{
		get;
	}

	bool HasTerminal
	{
		get;
	}

	TerminalWriter Terminal
	{
		get;
	}

	int RunChannel(ISshChannel channel);

	bool IsCommandEnabled(string command);

	Stream GetInputStream();

	Stream GetOutputStream();

	Stream GetErrorStream();
}
