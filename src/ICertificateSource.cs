using System.Threading.Tasks;

/// <summary>
/// The session tickets the server sent during or after the handshake.
/// </summary>
internal interface ICertificateSource
{
	Task<Segment<SessionTicket>> GetServerCertificatesAsync();
}
