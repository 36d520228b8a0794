/// <summary>
/// The shell's option keys, starting at 1.
/// </summary>
internal enum ConnectionPhase
{
	HostName = 1,
	SystemName,
	Prompt,
	TerminalGreeting,
	PlainGreeting,
	Icon,
	Parameters,
	PathResolution
}
