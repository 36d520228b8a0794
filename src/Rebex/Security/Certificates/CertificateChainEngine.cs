using Rebex.Security.Certificates;
using System;
using Rebex.Net;
using Rebex.Security;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Identifies a certificate chain engine that specifies the local certificate source.
	/// </summary>
	public enum CertificateChainEngine
	{
		/// <summary>
		/// The engine uses certificates stored in the current user's certificate store to check certificate chains.
		/// </summary>
		CurrentUser = 0,
		/// <summary>
		/// The engine uses certificates stored for the local machine to check certificate chains.
		/// </summary>
		LocalMachine = 1,
		/// <summary>
		/// This engine is deprecated.
		/// </summary>
		[Obsolete("CertificateChainEngine.Native has been deprecated. Please use Rebex.Common.Native assembly instead.", false)]
		Native = 2,
		/// <summary>
		/// Automatic engine selection.
		/// </summary>
		Auto = -1
	}
}
