/// <summary>
/// Window-based writes: the returned int is the number of bytes accepted, which can be fewer than
/// count.
/// </summary>
internal interface ISshStream
{
	bool IsClosed
	{
		get;
	}

	int ChannelId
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

	/// <summary>
	/// Signals the end of data; the stream stays open until Close.
	/// </summary>
	void SendEof();

	/// <summary>
	/// The identification line of the client.
	/// </summary>
	string ClientVersion
	{
		get;
	}
}
