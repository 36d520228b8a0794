/// <summary>
/// Holds a sequence number and a prompt (language, echo flag and text), filled in by internal
/// setters after construction and read through public properties. The sequence number arrives as
/// uint, is stored as int and is exposed as long.
/// </summary>
internal class ChannelRequestInfo
{
	private int sequenceNumber;

	private string promptLanguage;

	private bool echoInput;

	private string prompt;

	public long SequenceNumber => this.sequenceNumber;

	public string PromptLanguage => this.promptLanguage;

	public bool EchoInput => this.echoInput;

	public string Prompt => this.prompt;

	internal void SetSequenceNumber(uint value)
	{
		this.sequenceNumber = (int)value;
	}

	internal void SetPrompt(string language, bool echo, string text)
	{
		this.promptLanguage = language;
		this.echoInput = echo;
		this.prompt = text;
	}

	internal ChannelRequestInfo()
	{
	}
}
