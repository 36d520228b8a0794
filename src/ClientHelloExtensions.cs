/*
 * Rebuilds a ClientHelloMessage by merging a ClientHello2 selection into it. The random and
 * session id come from the selection unless the selection's value is empty. The selection's cipher
 * suites are parsed from its encoded bytes and placed ahead of the client's. Groups the selection
 * offers are appended to the client's supported-groups extension, and selection extensions marked
 * unsupported go first. WithCachedSession builds the selection from settings and passes it to
 * WithTicket. Other helpers add an ALPN extension and wrap ticket bytes as a ClientHello2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net;

#pragma warning disable 1591

internal static partial class ClientHelloExtensions
{
	private static readonly Segment<UInt16> s_empty_ushort_body = new Segment<UInt16>(new UInt16[] { 0xFF });

	public static ClientHelloMessage WithTicket(this ClientHelloMessage client, ClientHello2 selection)
	{
		if (client == null)
			throw new ArgumentNullException("client");
		if (selection == null)
			throw new ArgumentNullException("selection");

		Segment<byte> random;
		if (ArrayExtensions.AsSlice(selection.Random).IsEmpty)
			random = client.Random;
		else
			random = (Segment<byte>)selection.Random;

		Segment<byte> session_id;
		if (ArrayExtensions.AsSlice(selection.SessionId).IsEmpty)
			session_id = client.SessionId;
		else
			session_id = (Segment<byte>)selection.SessionId;

		// The suites read from the selection come before the client's own suites, and this
		// concatenation does not remove duplicates.
		Segment<UInt16> tls_versions = GetSupportedVersionsBody(selection);

		// ciphersuites
		UInt16[] ciphersuites = SegmentExtensions.Concat(tls_versions, client.CipherSuites).GetArray();

		// extensions
		Segment<TlsExtension> custom_extensions = client.Extensions;
		TlsExtension[] selected_extensions = HandshakeExtensionReader.ReadExtensions(selection).ToArray();
		// Supported groups are merged into the client's list before the unsupported selection
		// extensions are put in front of it.
		custom_extensions = AddExtendedSupportedGroups((Segment<TlsExtension>)selected_extensions, custom_extensions);

		// extensions of the selection that are not supported go first
		custom_extensions = SegmentExtensions.Concat(ArrayExtensions.AsSlice(selected_extensions.Where(x => !x.IsSupported).ToArray()), custom_extensions);

		// The version passed is always NamedGroup.Tls12. Compression methods and the pre-shared
		// key are taken unchanged from the client.
		return new ClientHelloMessage(NamedGroup.Tls12, random, session_id, (Segment<UInt16>)ciphersuites, client.CompressionMethods, custom_extensions, client.PreSharedKey);
	}

	private static Segment<TlsExtension> AddExtendedSupportedGroups(Segment<TlsExtension> a, Segment<TlsExtension> b)
	{
		if (a.IsEmpty)
			return b;

		// This is only reached when a is not empty, and First throws InvalidOperationException if
		// b has no supported-groups extension.
		TlsExtension b_groups = b.First(x => x.ExtensionType == Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups);
		SupportedGroupsExtension b_body = b_groups.GetValue<SupportedGroupsExtension>();

		TlsExtension a_groups = a.FirstOrDefault(x => x.ExtensionType == Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups);
		if (a_groups == null)
			return b;

		SupportedGroupsExtension a_body = a_groups.GetValue<SupportedGroupsExtension>();
		// Except keeps a's distinct groups that b lacks, in a's order. For example, a = {A, B, C}
		// and b = {B} give missing {A, C}, so the new list is {B, A, C}.
		ExtensionType2[] missing_groups = a_body.NamedGroups.Except(b_body.NamedGroups).ToArray();
		if (!missing_groups.Any())
			return b;

		var new_b_group = new SupportedGroupsExtension(SegmentExtensions.Concat(b_body.NamedGroups, (Segment<ExtensionType2>)missing_groups));

		// The merged extension goes back at the original position, so the extension order stays
		// the same.
		var index = Array.IndexOf(b.ToArray(), b_groups);
		b[index] = new_b_group;
		return b;
	}

	/// <summary>
	/// Reads the cipher suite list of the selection from its encoded form: 4 header bytes, 2
	/// version bytes, 32 random bytes and the session id come before it.
	/// </summary>
	private static Segment<UInt16> GetSupportedVersionsBody(ClientHello2 selection)
	{
		byte[] buffer = selection.ToBytes();

		int offset = 38;
		// The byte at 38 is the session id length, so 1 + length bytes are skipped. With a 32-byte
		// id the offset becomes 71.
		offset += 1 + buffer[offset];
		// The suite list length is a 2-byte big-endian value. For example, 0x00 0x06 gives three
		// suites, read from offset 73 when the id is 32 bytes long.
		int length = (buffer[offset] << 8) + buffer[offset + 1];
		offset += 2;

		// Integer division drops a trailing odd byte.
		UInt16[] suites = new UInt16[length / 2];
		for (int i = 0; i < suites.Length; i++)
			suites[i] = (UInt16)((buffer[offset + 2 * i] << 8) + buffer[offset + 2 * i + 1]);
		return (Segment<UInt16>)suites;
	}

	public static ClientHelloMessage WithCachedSession(this ClientHelloMessage client, TlsSettings options)
	{
		if (client == null)
			throw new ArgumentNullException("client");
		if (options == null)
			throw new ArgumentNullException("options");

		// Settings for which HasVersion with TlsVersion.Any is false get the client back
		// unchanged.
		if (!TlsCapabilities.HasVersion(options, TlsVersion.Any))
			return client;

		ClientHello2 selection = TlsHandshake.CreateHello(options, true, null, null, null);

		return client.WithTicket(selection);
	}

	public static void AddProtocols(TlsSettings settings, List<TlsExtension> extensions)
	{
		AddAlpnToExtensions(settings, extensions);
	}

	private static void AddAlpnToExtensions(TlsSettings settings, List<TlsExtension> extensions)
	{
		string[] n = settings.GetApplicationProtocols();
		// A null or empty protocol list adds no extension.
		if (n == null || n.Length == 0)
			return;

		var alpn = new AlpnExtension((Segment<string>)n, RecordType.ClientHello);
		extensions.Add(alpn);
	}

	public static ClientHello2 ToSessionTicket(Segment<byte> ticket)
	{
		// An empty ticket throws. Otherwise the whole ticket is used, starting at offset 0.
		if (ticket.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(58765));

		return new ClientHello2(ticket.GetArray(), 0, ticket.Count);
	}
}
