using System.ComponentModel;

namespace Rebex.Net
{
	/// <summary>
	/// Detail level of TLS debug events. A socket raises an event only when the event's level is
	/// not above its DebugLevel.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	internal enum TlsDebugLevel
	{
		Important = 0,
		Info = 1,
		Debug = 2,
		Verbose = 3,
	}
}
