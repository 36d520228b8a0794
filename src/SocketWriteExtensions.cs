using System.Net.Sockets;

internal static class SocketWriteExtensions
{
	/// <summary>
	/// Sends the whole range, calling Send again until every byte has been taken.
	/// </summary>
	public static void Write(this ISocket socket, byte[] buffer, int offset, int count, SocketFlags flags)
	{
		while (count > 0)
		{
			int sent = socket.Send(buffer, offset, count, flags);
			offset += sent;
			count -= sent;
		}
	}
}
