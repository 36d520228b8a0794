/*
 * Parses the body of a ClientHello2 message as a run of TLS extensions, each a 2-byte big-endian
 * type and a 2-byte length followed by data, and yields one TlsExtension per entry. ReadExtensions
 * checks for null before returning the iterator, so a null message throws at the call and not at
 * the first enumeration.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal static class HandshakeExtensionReader
{

    public static IEnumerable<TlsExtension> ReadExtensions(this ClientHello2 message)
    {
        if (message == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(1699));
        }

        return EnumerateExtensions(message);
    }

    private static IEnumerable<TlsExtension> EnumerateExtensions(ClientHello2 message)
    {
        byte[] body = ((BodiedHandshakeMessage)message).Body;
        if (body == null || body.Length == 0)
        {
            // An empty or missing body yields no extensions.
            yield break;
        }

        BinaryBuffer reader = new BinaryBuffer(((BodiedHandshakeMessage)message).Body);
        while (!ByteReaderExtensions.IsAtEnd(reader))
        {
            ExtensionType extensionType = (ExtensionType)reader.ReadUInt16BigEndian();
            int offset = reader.Position2;
            ushort dataLength = reader.ReadUInt16BigEndian();
            // The slice starts at the length field, so each extension's data keeps its 2-byte
            // length prefix: a length of 3 gives a 5-byte segment.
            Segment<byte> data = reader.GetBufferView().Slice(offset, dataLength + 2);
            // Only the data is skipped here, because the length field was already read.
            reader.Advance(dataLength);
            yield return TlsExtension.Create(extensionType, data, RecordType.ClientHello);
        }
    }
}
