using System;

namespace Rebex.IO
{
	/// <summary>
	/// Raised as a transfer batch moves through its files and bytes.
	/// </summary>
	internal class TransferProgressChangedEventArgs : EventArgs
	{
	}
}
