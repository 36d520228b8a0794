/// <summary>
/// Builds a channel that runs a parsed command for a session.
/// </summary>
internal interface ISshChannelFactory
{
	ISshChannel CreateChannel(ISshSession session, string command, CommandLineParser parser);
}
