using System;

namespace Rebex.Net
{
	/// <summary>
	/// Contains values specifying the TLS and SSL protocols supported by <see cref="TlsSettings"/>.
	/// </summary>
	[Flags]
	internal enum TlsVersion
	{
		/// <summary>
		/// No TLS protocol is specified.
		/// <para>This value is returned when <see cref="TlsSettings.Version"/> is read but negotiation failed.</para>
		/// </summary>
		None	= 0x00,
		/// <summary>
		/// Specifies the SSL 3.0 protocol.
		/// </summary>
		SSL30	= 0x01,
		/// <summary>
		/// Specifies the TLS 1.0 security protocol.
		/// </summary>
		TLS10	= 0x02,
		/// <summary>
		/// Specifies the TLS 1.1 security protocol.
		/// </summary>
		TLS11	= 0x04,
		/// <summary>
		/// Specifies the TLS 1.2 security protocol.
		/// </summary>
		TLS12	= 0x08,
		/// <summary>
		/// Specifies the TLS 1.3 security protocol.
		/// </summary>
		TLS13	= 0x10,
		/// <summary>
		/// Specifies TLS/SSL protocol values that are currently allowed. There are better ways to specify TLS/SSL protocol - use this one
		/// only if you don't care about versions of TLS/SSL used in your application.
		/// <para>If <see cref="TlsSettings.Version"/> value read by any TLS-enabled application using Rebex TLS is <see cref="Any"/>,
		/// negotiation has failed.
		/// </para>
		/// </summary>
		Any		= (TLS10|TLS11|TLS12)
	}
}
