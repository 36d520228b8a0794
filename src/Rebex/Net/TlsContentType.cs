/*
 * TLS record content types, stored as a byte; 20 to 23 are the values carried in the record
 * header.
 */
namespace Rebex.Net
{
	internal enum TlsContentType : byte
	{
		ChangeCipherSpec	= 20,
		Alert				= 21,
		Handshake			= 22,
		ApplicationData		= 23,
	}
}
