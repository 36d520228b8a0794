using System;
using System.IO;
using System.Text.RegularExpressions;
using Rebex;
using Xunit;

public class LoggingTests
{
	// The entry format is a hidden text, so each written entry shows up as its placeholder.
	private static int CountEntries(string path)
	{
		using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		using (var reader = new StreamReader(stream))
		{
			return Regex.Matches(reader.ReadToEnd(), StringLookup.GetString(45638)).Count;
		}
	}

	[Fact]
	public void FileLogger_WritesEntriesAtAndAboveItsLevelOnly()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
		try
		{
			var logger = new FileLogger(path, LogLevel.Info);
			using (logger)
			{
				int start = CountEntries(path);

				logger.Write(LogLevel.Debug, typeof(LoggingTests), 1, "test", "dropped");
				logger.Write(LogLevel.Verbose, typeof(LoggingTests), 1, "test", "dropped");
				logger.Write(LogLevel.Off, typeof(LoggingTests), 1, "test", "dropped");
				Assert.Equal(start, CountEntries(path));

				logger.Write(LogLevel.Info, typeof(LoggingTests), 1, "test", "kept");
				logger.Write(LogLevel.Error, typeof(LoggingTests), 1, "test", "kept");
				Assert.Equal(start + 2, CountEntries(path));

				// The dump overload checks its arguments before it filters by level.
				Assert.Throws<ArgumentException>(() => logger.Write(LogLevel.Debug, typeof(LoggingTests), 1, "test", "dump", new byte[4], 2, 3));
			}
			// A disposed writer refuses even an entry its level would drop.
			Assert.Throws<ObjectDisposedException>(() => logger.Write(LogLevel.Debug, typeof(LoggingTests), 1, "test", "late"));
		}
		finally
		{
			File.Delete(path);
		}
	}
}
