/// <summary>
/// Call Open before Start. MaxPacketSize caps each Write.
/// </summary>
internal interface ISshWriter
{
	string TransportName
	{
		get;
	}

	int MaxPacketSize
	{
		get;
	}

	void Open(string name, int windowSize, int packetSize);

	void Attach(ISshStream stream, string name);

	void Start();

	void Write(byte[] buffer, int offset, int count);

	/// <summary>
	/// SendEof signals the end of data while the writer stays open, and Close ends it.
	/// </summary>
	void SendEof();

	void Close();
}
