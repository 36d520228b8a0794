/// <summary>
/// Values 1, 2, 4, 6 and 7; Socks4a follows HttpConnect as 7.
/// </summary>
internal enum ProxyMode
{
	Direct = 1,
	Socks4,
	Socks5 = 4,
	HttpConnect = 6,
	Socks4a
}
