/// <summary>
/// Status codes 0 to 13; InvalidHandle and BadHandle share the value 9.
/// </summary>
internal enum ServerStatus : uint
{
	Ok = 0u,
	Eof = 1u,
	NoSuchFile = 2u,
	PermissionDenied = 3u,
	Failure = 4u,
	BadMessage = 5u,
	NoConnection = 6u,
	ConnectionLost = 7u,
	OperationUnsupported = 8u,
	InvalidHandle = 9u,
	BadHandle = 9u,
	NoSuchPath = 10u,
	FileAlreadyExists = 11u,
	WriteProtect = 12u,
	NoMedia = 13u,
}
