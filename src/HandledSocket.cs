using System.Net.Sockets;

/// <summary>
/// A socket or connection that can hand out what it is built on: the wrapped ISocket and the
/// underlying System.Net.Sockets.Socket, each empty when there is none.
/// </summary>
internal interface HandledSocket
{
	Option<ISocket> SocketObject { get; }

	Option<Socket> NativeSocket { get; }
}
