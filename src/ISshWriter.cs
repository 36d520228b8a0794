/// <summary>
/// Handler of a channel's data. SetTerminal and Attach come before Start; MaxPacketSize is how much
/// the handler takes in before the channel window is reopened.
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

	void SetTerminal(string terminalType, int columns, int rows);

	void Attach(ISshStream stream, string command);

	void Start();

	void Write(byte[] buffer, int offset, int count);

	/// <summary>
	/// CloseInput is called when the other side sends EOF, and Close when the channel closes.
	/// </summary>
	void CloseInput();

	void Close();
}
