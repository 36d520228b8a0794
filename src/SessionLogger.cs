/*
 * Gives callers console-style access to a CommandTask: writes, reads and the raw streams all
 * forward straight to the task, with no buffering or state of their own. IsEnabled and
 * CategoryName are fixed at construction and only reported back.
 */
using System.IO;

public class SessionLogger
{
	private readonly CommandTask task;

	private readonly ISshTransport transport;

	private readonly bool isEnabled;

	private readonly string categoryName;

	/// <summary>
	/// Null whenever the transport's account is not a UserAccount, because of the as cast.
	/// </summary>
	public UserAccount Channel => transport.Account as UserAccount;

	public bool IsEnabled => isEnabled;

	public string CategoryName => categoryName;

	internal SessionLogger(CommandTask task, ISshTransport transport, bool isEnabled, string categoryName)
	{
		this.task = task;
		this.transport = transport;
		this.isEnabled = isEnabled;
		this.categoryName = categoryName;
	}

	/// <summary>
	/// Resets the task's current line rather than flushing a buffer.
	/// </summary>
	public void Flush()
	{
		task.ResetLine();
	}

	public void WriteFormat(string format, params object[] args)
	{
		task.Write(format, args);
	}

	public void WriteLineFormat(string format, params object[] args)
	{
		task.WriteLine(format, args);
	}

	public void Write(object value)
	{
		task.Write(value);
	}

	public void WriteLine(object value)
	{
		task.WriteLine(value);
	}

	public void NewLine()
	{
		task.WriteLine();
	}

	public char? ReadChar()
	{
		return task.ReadChar();
	}

	/// <summary>
	/// Same as ReadLineWithMode(false).
	/// </summary>
	public string ReadLine()
	{
		return task.ReadLine(false);
	}

	public string ReadLineWithMode(bool mode)
	{
		return task.ReadLine(mode);
	}

	/// <summary>
	/// Each getter returns the task stream of the same name.
	/// </summary>
	public Stream GetStandardOutput()
	{
		return task.StandardOutput;
	}

	public Stream GetStandardError()
	{
		return task.StandardError;
	}

	public Stream GetStandardInput()
	{
		return task.StandardInput;
	}
}
