/*
 * Debug event categories, hidden from editors and property grids by the attributes.
 */
using System.ComponentModel;

namespace Rebex.Net
{
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	internal enum TlsDebugEventGroup
	{
		Info           =  0,
		HandshakeMessage = 1,
		Alert = 2,
		StateChange=3,
		CipherSpec=4,
	}
}
