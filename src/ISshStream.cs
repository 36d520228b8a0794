/// <summary>
/// Window-based writes: the returned int is the number of bytes accepted, which can be fewer than
/// count.
/// </summary>
internal interface ISshStream
{
	bool CanWrite
	{
		get;
	}

	int WindowSize
	{
		get;
	}

	int Write4(byte[] buffer, int offset, int count);

	/// <summary>
	/// This overload takes a channel number for writes that are not on the default stream.
	/// </summary>
	int Write3(int channel, byte[] buffer, int offset, int count);

	void AdjustWindow();

	/// <summary>
	/// A null exitCode closes the stream without reporting an exit status.
	/// </summary>
	void Close(int? exitCode);

	void Flush();

	string Name
	{
		get;
	}
}
