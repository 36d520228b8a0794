/// <summary>
/// Declares a Phase2 enum that names stages from Initial through Done, and an ISocket abstraction
/// covering timeout, connection state, endpoints, polling, connecting, send and receive, shutdown
/// and close.
/// </summary>
internal enum Phase2 {
	Initial = 0,
	Reading = 1,
	Writing = 2,
	Waiting = 3,
	Closing = 4,
	Done = 5,
}

internal interface ISocket {
	int Timeout {
		get;
		set;
	}
	bool IsConnected {
		get;
	}
	System.Net.EndPoint LocalEndPoint {
		get;
	}
	System.Net.EndPoint RemoteEndPoint {
		get;
	}
	bool Poll(int microseconds, System.Net.Sockets.SelectMode mode);
	void Connect(System.Net.EndPoint endPoint);
	void Connect(string host, int port);
	int Receive(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags flags);
	int Send(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags flags);
	void Shutdown(System.Net.Sockets.SocketShutdown how);
	void Close();
}
