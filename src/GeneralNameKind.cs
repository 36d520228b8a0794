/// <summary>
/// GeneralName choices held as text; each value is the context tag of the choice (RFC 5280).
/// </summary>
internal enum GeneralNameKind
{
	Rfc822Name = 1,
	DnsName = 2,
	Uri = 6
}
