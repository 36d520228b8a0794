/*
 * Contract for creating ISocket instances, so the socket source can be swapped.
 */
namespace Rebex.Net
{
	internal interface ISocketFactory
	{
		ISocket CreateSocket();
	}
}
