/// <summary>
/// The side of an SSH connection: Server is 0 and Client is 1.
/// </summary>
internal enum RequestKind
{
	Server,
	Client
}
