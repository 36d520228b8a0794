/*
 * Renders TLS 1.3 handshake messages and their extensions as indented text through
 * IndentedTextWriter. Each message method opens a block with WriteBlockHeader, writes key=value
 * lines and lists, and closes with EndList, so indentation rises and falls in pairs. Extension
 * lists are passed item by item to WriteExtension, which dispatches on ExtensionType to one of
 * five typed writers and falls back to a raw-data block for other types or after an exception.
 * Every byte field is written with ValueFormat.Null, so only a prefix, its length and ']' appear,
 * never the bytes. Each method returns the writer for chaining.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal static class ExtensionWriters
{
	/// <summary>
	/// Cipher suites and compression methods are turned into names item by item through TlsValues,
	/// and the extension list is nested one level deeper with one entry per extension.
	/// </summary>
	public static IndentedTextWriter WriteClientHelloExtensions(this ClientHelloMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		writer.WriteKeyValueLine(StringLookup.GetString(55406), TlsValues.GetProtocolVersionName(message.LegacyVersion));
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55010), message.Random, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55327), message.SessionId, IndentedTextWriter.ValueFormat.Null);
		writer.WriteMappedList<ushort>(StringLookup.GetString(55309), message.CipherSuites, (ushort a) => TlsValues.GetCipherSuiteName((SignatureScheme)a));
		writer.WriteMappedList<byte>(StringLookup.GetString(55359), message.CompressionMethods, (byte a) => TlsValues.GetPointFormatName((CompressionLevel)a));
		// The lambda discards WriteExtension's returned writer; only what it appends to the shared
		// writer matters.
		writer.WriteBlockList<TlsExtension>(StringLookup.GetString(54927), message.Extensions, (TlsExtension e) => e.WriteExtension(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteServerHelloExtensions(this ServerHelloMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		writer.WriteKeyValueLine(StringLookup.GetString(55406), TlsValues.GetProtocolVersionName(message.LegacyVersion));
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55010), message.Random, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55332), message.SessionId, IndentedTextWriter.ValueFormat.Null);
		// The server hello holds a single cipher suite value and a single compression method
		// value, written as key=value lines instead of the lists used for the client hello.
		writer.WriteKeyValueLine(StringLookup.GetString(55501), TlsValues.GetCipherSuiteName((SignatureScheme)message.CipherSuite));
		writer.WriteKeyValueLine(StringLookup.GetString(55488), TlsValues.GetPointFormatName((CompressionLevel)message.CompressionMethod));
		writer.WriteBlockList<TlsExtension>(StringLookup.GetString(54927), message.Extensions, (TlsExtension e) => e.WriteExtension(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteCertificateRequestExtensions(this CertificateMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55526), message.CertificateList, IndentedTextWriter.ValueFormat.Null);
		// Each certificate entry opens its own header and EndList pair in
		// WriteCertificateExtensions, so an entry's extensions nest inside the entry's block,
		// which itself sits inside this message's block.
		writer.WriteBlockList<CertificateEntry>(StringLookup.GetString(55434), message.CertificateEntries, (CertificateEntry e) => e.WriteCertificateExtensions(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteCertificateExtensions(this CertificateEntry entry, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(StringLookup.GetString(55481));
		writer.WriteKeyValueLine(StringLookup.GetString(55464), TlsValues.GetCompressionMethodName(entry.Kind));
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55639), entry.PublicKey, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55677), entry.Certificate, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBlockList<TlsExtension>(StringLookup.GetString(54927), entry.Extensions, (TlsExtension e) => e.WriteExtension(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteEncryptedExtensions(this EncryptedExtensionsMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		// Only the extension list is written between the header and EndList.
		writer.WriteBlockList<TlsExtension>(StringLookup.GetString(54927), message.Extensions, (TlsExtension e) => e.WriteExtension(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteCertificateVerifyExtensions(this KeyExchangeMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55526), message.RequestContext, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBlockList<TlsExtension>(StringLookup.GetString(54927), message.Extensions, (TlsExtension e) => e.WriteExtension(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteSessionTicketExtensions(this CertificateVerifyMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		// No extension list here; only the signature scheme name and the signature's length are
		// written.
		writer.WriteKeyValueLine(StringLookup.GetString(8559), TlsValues.GetSignatureSchemeName(message.SignatureScheme));
		writer.WriteBytesKeyValueLine(StringLookup.GetString(11305), message.Signature, IndentedTextWriter.ValueFormat.Null);
		return writer.EndList();
	}

	public static IndentedTextWriter WriteKeyUpdateExtensions(this FinishedMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55667), message.VerifyData, IndentedTextWriter.ValueFormat.Null);
		return writer.EndList();
	}

	public static IndentedTextWriter WriteHelloRetryExtensions(this KeyUpdateMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		writer.WriteKeyValueLine(StringLookup.GetString(55655), TlsValues.GetCertificateTypeName(message.UpdateRequest));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteNewSessionTicketExtensions(this NewSessionTicketMessage message, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(message.GetDescription());
		// The lifetime and age-add values are appended as their plain values through AppendValue,
		// not mapped to names.
		writer.WriteKeyValueLine(StringLookup.GetString(55576), message.TicketLifetime);
		writer.WriteKeyValueLine(StringLookup.GetString(55560), message.TicketAgeAdd);
		writer.WriteBytesKeyValueLine(StringLookup.GetString(55609), message.TicketNonce, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBytesKeyValueLine(StringLookup.GetString(60554), message.Ticket, IndentedTextWriter.ValueFormat.Null);
		writer.WriteBlockList<TlsExtension>(StringLookup.GetString(54927), message.Extensions, (TlsExtension e) => e.WriteExtension(writer));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteExtension(this TlsExtension extension, IndentedTextWriter writer)
	{
		try
		{
			// ServerName, SupportedGroups, SignatureAlgorithms, ALPN and SupportedVersions each
			// decode the data with GetValue<T> and return directly, so the raw-data block below is
			// skipped for them.
			switch (extension.ExtensionType)
			{
			case ExtensionType.ServerName:
				return WriteServerNameExtension(extension.GetValue<ServerNameExtension>(), writer);
			case ExtensionType.SupportedGroups:
				return WriteSupportedGroupsExtension(extension.GetValue<SupportedGroupsExtension>(), writer);
			case ExtensionType.SignatureAlgorithms:
				return WriteSignatureAlgorithmsExtension(extension.GetValue<SignatureSchemeListExtension>(), writer);
			case ExtensionType.ApplicationLayerProtocolNegotiation:
				return WriteAlpnExtension(extension.GetValue<AlpnExtension>(), writer);
			case ExtensionType.SupportedVersions:
				return WriteSupportedVersionsExtension(extension.GetValue<SupportedVersionsExtension>(), writer);
			}
		}
		catch (Exception ex)
		{
			// If decoding or typed writing throws, the full exception text and a separate indented
			// line are written, and control falls through to the raw-data block; whatever was
			// appended before the exception stays in the output.
			writer.WriteValue(ex.ToString());
			writer.WriteLine();
			writer.WriteIndentedValue(StringLookup.GetString(55596));
		}
		// This is reached for unhandled types and after an exception. The extension name opens a
		// '<' block, and the data follows on the same line without indent, shown only as a length.
		writer.BeginBlock(TlsValues.GetExtensionName(extension.ExtensionType));
		writer.WriteBytesValue(StringLookup.GetString(8531), extension.Data, IndentedTextWriter.ValueFormat.Null, false);
		return writer.EndBlock();
	}

	public static IndentedTextWriter WriteServerNameExtension(this ServerNameExtension extension, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(TlsValues.GetExtensionName(ExtensionType.ServerName));
		// Host names are written through their ToString.
		writer.WriteListItems<HostName>(StringLookup.GetString(55760), extension.Names);
		return writer.EndList();
	}

	public static IndentedTextWriter WriteSupportedGroupsExtension(this SupportedGroupsExtension extension, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(TlsValues.GetExtensionName(ExtensionType.SupportedGroups));
		writer.WriteMappedList<ExtensionType2>(StringLookup.GetString(55749), extension.NamedGroups, (ExtensionType2 a) => TlsValues.GetNamedGroupName(a));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteSignatureAlgorithmsExtension(this SignatureSchemeListExtension extension, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(TlsValues.GetExtensionName(ExtensionType.SignatureAlgorithms));
		writer.WriteMappedList<CipherSuite>(StringLookup.GetString(55800), extension.Schemes, (CipherSuite a) => TlsValues.GetSignatureSchemeName(a));
		return writer.EndList();
	}

	public static IndentedTextWriter WriteSupportedVersionsExtension(this SupportedVersionsExtension extension, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(TlsValues.GetExtensionName(ExtensionType.SupportedVersions));
		// Both keys are always written. When a form is absent the value is null, which
		// WriteKeyValue replaces with its null text, so the block always has the same two lines.
		if (extension.IsVersionList)
		{
			writer.WriteMappedList<NamedGroup>(StringLookup.GetString(54412), extension.Versions, (NamedGroup a) => TlsValues.GetProtocolVersionName(a));
		}
		else
		{
			writer.WriteKeyValueLine(StringLookup.GetString(54412), null);
		}
		if (extension.IsSingleVersion)
		{
			writer.WriteKeyValueLine(StringLookup.GetString(55779), TlsValues.GetProtocolVersionName(extension.SingleVersion));
		}
		else
		{
			writer.WriteKeyValueLine(StringLookup.GetString(55779), null);
		}
		return writer.EndList();
	}

	public static IndentedTextWriter WriteAlpnExtension(this AlpnExtension extension, IndentedTextWriter writer)
	{
		writer.WriteBlockHeader(TlsValues.GetExtensionName(ExtensionType.ApplicationLayerProtocolNegotiation));
		// Unlike supported versions, absent forms are left out here, so the block may contain
		// neither line, or both lines when both flags are set.
		if (extension.IsProtocolList)
		{
			writer.WriteListItems<string>(StringLookup.GetString(55698), extension.ProtocolNames);
		}
		if (extension.IsSingleProtocol)
		{
			writer.WriteKeyValueLine(StringLookup.GetString(55684), extension.ProtocolName);
		}
		return writer.EndList();
	}
}
