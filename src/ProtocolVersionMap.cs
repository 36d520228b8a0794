/*
 * Converts raw numeric codes, typed as NamedGroup, into Rebex TLS version and protocol enums
 * through two lookup tables filled once by the static constructor and only read by the extension
 * methods.
 */
using Rebex.Net;
using System.Collections.Generic;
internal static class ProtocolVersionMap
{
	private static readonly Dictionary<NamedGroup, TlsVersion> VersionMap;
	/// <summary>
	/// Holds the same five keys as VersionMap, so a code accepted by one method is accepted by the
	/// other.
	/// </summary>
	private static readonly Dictionary<NamedGroup, TlsProtocol> ProtocolMap;
	static ProtocolVersionMap()
	{
		var dictionary = new Dictionary<NamedGroup, TlsVersion>();
		dictionary.Add((NamedGroup)0, TlsVersion.None);
		dictionary.Add((NamedGroup)768, TlsVersion.SSL30);
		dictionary.Add((NamedGroup)769, TlsVersion.TLS10);
		dictionary.Add((NamedGroup)770, TlsVersion.TLS11);
		dictionary.Add((NamedGroup)771, TlsVersion.TLS12);
		ProtocolVersionMap.VersionMap = dictionary;
		ProtocolVersionMap.ProtocolMap = new Dictionary<NamedGroup, TlsProtocol>
		{
			{
				(NamedGroup)0,
				TlsProtocol.None
			},
			{
				(NamedGroup)768,
				TlsProtocol.SSL30
			},
			{
				(NamedGroup)769,
				TlsProtocol.TLS10
			},
			{
				(NamedGroup)770,
				TlsProtocol.TLS11
			},
			{
				(NamedGroup)771,
				TlsProtocol.TLS12
			}
		};
	}
	public static TlsVersion ToTlsVersion(this NamedGroup a)
	{
		// An unlisted code such as (NamedGroup)772 makes the indexer throw KeyNotFoundException.
		return ProtocolVersionMap.VersionMap[a];
	}
	public static TlsProtocol ToTlsProtocol(this NamedGroup a)
	{
		return ProtocolVersionMap.ProtocolMap[a];
	}
}
