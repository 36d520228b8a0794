using System;

namespace Rebex.IO
{
	/// <summary>
	/// Raised as a delete batch removes files and directories.
	/// </summary>
	internal class DeleteProgressChangedEventArgs : EventArgs
	{
	}
}
