/// <summary>
/// TextWriter-like log output with format, object and blank-line writes.
/// </summary>
internal interface ILogSink2
{
	void Write(string format, params object[] args);

	void WriteLine(string format, params object[] args);

	void Write(object value);

	void WriteLine(object value);

	void WriteLine();
}
