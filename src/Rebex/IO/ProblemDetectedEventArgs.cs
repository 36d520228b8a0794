using System;

namespace Rebex.IO
{
	/// <summary>
	/// Raised when a batch meets a problem that its handler may resolve.
	/// </summary>
	internal class ProblemDetectedEventArgs : EventArgs
	{
	}
}
