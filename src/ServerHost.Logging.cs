/*
 * Sends log messages to an optional per-instance writer, doing nothing when no writer is set or
 * when its Level is above the message level. The format variants test the level first, so
 * arguments are formatted only for messages that will be written, and then pass the text to
 * WriteLog or WriteLogWithType. WriteLogDetailed passes the caller's instance id and category
 * straight through instead.
 */
using System;
using System.Text;
using Rebex;

public partial class ServerHost
{
	/// <summary>
	/// Gets or sets the log writer instance.
	/// </summary>
	public ILogWriter LogWriter
	{
		get { return logWriter; }
		set { logWriter = value; }
	}

	internal void WriteLog(LogLevel level, string message)
	{
		// A message is written when its level is equal to or greater than the writer's Level.
		if (logWriter != null && logWriter.Level <= level)
		{
			logWriter.Write(level, this.GetType(), this.instanceId, StringLookup.GetString(9548), message);
		}
	}

	internal void WriteLogFormat(LogLevel level, string format, params object[] args)
	{
		if (logWriter != null && logWriter.Level <= level)
		{
			WriteLog(level, StringUtilities.FormatOptional(format, args));
		}
	}

	internal void WriteLogWithType(LogLevel level, Type type, int instanceid, string message)
	{
		if (logWriter != null && logWriter.Level <= level)
		{
			// The entry is written under this server's instanceId, and the caller's instanceid is
			// formatted into the message text together with the message.
			logWriter.Write(level, type, this.instanceId, StringLookup.GetString(9548), StringUtilities.FormatOptional(StringLookup.GetString(114803), new object[] { instanceid, message }));
		}
	}

	internal void WriteLogForType(LogLevel level, Type type, int instanceid, string format, params object[] args)
	{
		if (logWriter != null && logWriter.Level <= level)
		{
			WriteLogWithType(level, type, instanceid, StringUtilities.FormatOptional(format, args));
		}
	}

	internal void WriteLogDetailed(LogLevel level, Type type, int instanceid, string category, string format, params object[] args)
	{
		if (logWriter != null && logWriter.Level <= level)
			logWriter.Write(level, type, instanceid, category, StringUtilities.FormatOptional(format, args));
	}
}
