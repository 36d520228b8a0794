/// <summary>
/// Which queue of received packets a read takes from: authentication replies are queued apart
/// from transport (key exchange and service) packets. None reads the transport queue.
/// </summary>
internal enum PacketQueue
{
	None,
	Transport,
	Authentication
}
