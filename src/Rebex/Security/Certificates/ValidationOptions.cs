using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Options of certificate chain validation.
	/// </summary>
	[Flags]
	public enum ValidationOptions : long
	{
		None = 0,
		IgnoreWrongUsage = 0x10,
	}
}
