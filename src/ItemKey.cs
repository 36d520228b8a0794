/// <summary>
/// The stage a TLS 1.3 cipher state belongs to. Handshake handlers file each cipher state under
/// its stage, one per stage. HandshakePending is the handshake stage while one side's cipher is
/// still held aside. States built from a session ticket are Early states.
/// </summary>
internal enum ItemKey
{
	Early = 1,
	HandshakePending,
	Handshake,
	Application,
}
