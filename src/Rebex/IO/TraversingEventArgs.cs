using System;

namespace Rebex.IO
{
	/// <summary>
	/// Raised while a batch walks the source hierarchy before processing it.
	/// </summary>
	internal class TraversingEventArgs : EventArgs
	{
	}
}
