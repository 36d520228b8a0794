/// <summary>
/// Phases in connection order, starting at 1.
/// </summary>
internal enum ConnectionPhase
{
	Greeting = 1,
	KeyExchange,
	Authentication,
	Session,
	Shell,
	Exec,
	Subsystem,
	Closing
}
