/// <summary>
/// Says how the SSL 3.0 MAC (Hmac) adds the key and inner pad: Record puts them before the data,
/// Handshake appends them to the running hash at the end.
/// </summary>
internal enum Ssl3MacMode
{
	Record,
	Handshake
}
