/*
 * A round of prompts and responses: SetResponses reports success, and GetResult yields
 * KeyExchangeSettings.
 */
using Rebex.Net;

internal interface ISshKeyEnumerator
{
	void GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echo);

	KeyExchangeSettings GetResult();

	bool SetResponses(string[] responses);

	void Cancel();
}
