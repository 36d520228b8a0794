/// <summary>
/// Error categories numbered 1 (General) to 15 (Internal); the default 0 matches none.
/// </summary>
internal enum ErrorCodeRange
{
	General = 1,
	Connection,
	Protocol,
	Authentication,
	Channel,
	Session,
	FileSystem,
	Permission,
	NotFound,
	AlreadyExists,
	InvalidArgument,
	Timeout,
	Canceled,
	Unsupported,
	Internal
}
