/*
 * Adapts an ISocket to the ITimedStream that SocketReader reads through, forwarding each call with
 * SocketFlags.None. GetSocket returns the wrapped ISocket.
 */
using System.Net.Sockets;

internal class SocketAdapter : ITimedStream
{
    public SocketAdapter(ISocket socket)
    {
        this.socket = socket;
    }

    public int Timeout
    {
        get
        {
            return this.socket.Timeout;
        }
        set
        {
            this.socket.Timeout = value;
        }
    }

    public void Close()
    {
        this.socket.Close();
    }

    public bool Poll(int microseconds)
    {
        // Checks only for readability (SelectRead), with the timeout given in microseconds.
        return this.socket.Poll(microseconds, SelectMode.SelectRead);
    }

    public int Receive(byte[] buffer, int offset, int count)
    {
        return this.socket.Receive(buffer, offset, count, SocketFlags.None);
    }

    public int Send(byte[] buffer, int offset, int count)
    {
        return this.socket.Send(buffer, offset, count, SocketFlags.None);
    }

    public ISocket GetSocket()
    {
        return this.socket;
    }

    private readonly ISocket socket;
}
