/*
 * Declares the TLS 1.3 handshake contracts: sessions and connections that expose their progress as
 * tasks, async streams that send payloads under optional cipher states, state entries that process
 * each handshake message type and return a Tls13Result, and factories that parse, serialize,
 * encode and decode records using read and write sequence numbers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

internal interface ICertificateChainProvider : IDisposable
{
    /// <summary>
    /// The chain arrives wrapped in Option, so callers check for an empty result instead of testing
    /// for null.
    /// </summary>
    Task<Option<CertificateChain>> GetCertificateChainAsync2();
}

internal interface ITlsCipherProvider : IDisposable
{
    Task<Option<TlsCipher>> GetTlsCipherAsync();
}

internal interface IHandshakeSession : ICertificateChainProvider, ICertificateSource, ITlsCipherProvider, IDisposable, IClosable
{
    Task HandshakeTask { get; }

    /// <summary>
    /// Resolves to an EntryKind such as Established (8) or Aborted (9), the latter also named
    /// Failed and HandshakeFailed.
    /// </summary>
    Task<EntryKind> GetSessionAsync();

    Task SendAsync(HandshakeState state);
}

internal interface IRecordCounter : IVisitable
{
    /// <summary>
    /// ResultSource carries the count as a TaskCompleter&lt;int&gt;, separate from the Task that
    /// RunAsync returns.
    /// </summary>
    TaskCompleter<int> ResultSource { get; }

    Task RunAsync();
}

internal interface IAsyncWriter : IAsyncSource, IFlushable, IDisposable, IClosable
{
    /// <summary>
    /// SendRequest.Await (0) is documented to wait for the read to finish and NoWait (1) to return
    /// once it is queued; Peek has the same value as Await.
    /// </summary>
    Task<int> WriteAsync(SendRequest request);

    Task<int> WriteAsync(SendRequest request, TimeSpan timeout);
}

internal interface IAsyncStream : IConnection, IAsyncReader, IAsyncWriter, IAsyncSource, IFlushable, IDisposable, IClosable
{
    Task HandleAsync(ITransfer transfer);

    Task HandleAsync(ITransferRequest request);

    Task HandleAsync(IRecordCounter counter);

    /// <summary>
    /// Takes separate optional read and write cipher states; the second overload adds a flush flag.
    /// </summary>
    Task<int> SendAsync(PayloadEnvelope envelope, Option<CipherState> readState, Option<CipherState> writeState);

    Task<int> SendAsync(PayloadEnvelope envelope, Option<CipherState> readState, Option<CipherState> writeState, bool flush);

    Task<IExecutionContext> RunPipelineAsync();

    IRequestHandler<Tls13Result<IVisitable>> Pipeline { get; }

    Task ReplaceTransportsAsync(Option<CipherState> state);
}

internal interface IRecordProcessor : IClosable
{
    ServiceHost ProcessRecord(IConnection connection, int id, ILogSink log, Tls13Configuration configuration);
}

internal interface IStreamEntry : IDisposable
{
    EntryState Kind { get; }

    EntryKind Key { get; }

    long SequenceNumber { get; }

    IEnumerable<IStreamEntry> Ancestors { get; }

    /// <summary>
    /// Parent is an Option, so an entry can report having none, while Ancestors gives the whole
    /// chain as a sequence.
    /// </summary>
    Option<IStreamEntry> Parent { get; }

    IEnumerable<HandshakeMessage2> PendingMessages { get; }

    Option<CipherState> Content { get; }

    /// <summary>
    /// There is one ProcessMessage overload per message type and none for the base
    /// HandshakeMessage2, so a message held as that base type has to be cast before the compiler
    /// can bind a call.
    /// </summary>
    Tls13Result<HandshakeContext> ProcessMessage(RecordStore message);

    Tls13Result<HandshakeContext> ProcessMessage(KeyUpdateMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(KeyExchangeMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(CertificateMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(CertificateVerifyMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(ServerHelloMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(EncryptedExtensionsMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(FinishedMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(NewSessionTicketMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(ClientHelloMessage message);

    Tls13Result<HandshakeContext> ProcessMessage(EndOfEarlyDataMessage2 message);

    Tls13Result<HandshakeContext> ProcessMessage(EndOfEarlyDataMessage message);

    Option<CipherState> GetItem(ItemKey key);

    Option<CipherState> RemoveItem(ItemKey key);

    void Dispose2();
}

internal interface IEntryFactory : IDisposable
{
    IStreamEntry CreateEntry(int id, ILogSink log);

    IStreamEntry AddEntry(IStreamEntry parent, EntryKind kind);
}

internal interface IEntryComparer
{
    /// <summary>
    /// Both forms answer whether a move from one state to another is allowed, one by EntryKind and
    /// one by whole entries.
    /// </summary>
    bool IsAllowed(EntryKind from, EntryKind to);

    bool IsAllowed(IStreamEntry from, IStreamEntry to);
}

internal interface IExtensionCollection
{
    Segment<TlsExtension> Extensions { get; }

    IEnumerable<TlsExtension> GetExtensions(ExtensionType type);

    int GetExtensionsLength();

    bool HasExtension(ExtensionType type);
}

internal interface IBufferFactory
{
    /// <summary>
    /// Every read returns a ParseResult, which callers inspect for the message; the generic forms
    /// restrict that message to a HandshakeMessage2 subtype.
    /// </summary>
    ParseResult<T> Read<T>(Segment<byte> data) where T : HandshakeMessage2;

    ParseResult<HandshakeMessage2> Read(Segment<byte> data);

    ParseResult<HandshakeMessage2> ReadRecord(Segment<byte> data, MessageHeader header);

    ParseResult<HandshakeMessage2> ReadRecordFrom(IStreamBuffer buffer, MessageHeader header);

    ParseResult<T> ReadRecordFrom<T>(IStreamBuffer buffer, MessageHeader header) where T : HandshakeMessage2;

    ParseResult<HandshakeMessage2> ReadMessages(Segment<byte> data);

    ParseResult<HandshakeMessage2> ReadMessagesFrom(IStreamBuffer buffer);

    HandshakeMessage2 ReadMessage(IStreamBuffer buffer, MessageHeader header);
}

internal interface IBufferConverter
{
    Segment<byte> Serialize(HandshakeMessage2 message);
}

internal interface IAsyncConnection : IConnection, IAsyncReader, ICertificateSource, IAsyncWriter, IAsyncSource, IFlushable, IDisposable, IClosable
{
    int Id { get; }

    Task<IConnection> ConnectTask { get; }

    Task CompletionTask { get; }

    Task<EntryKind> SessionInfoTask { get; }

    Task SendMessageAsync(HandshakeState state);
}

internal interface ISequenced
{
    ulong ReadSequence { get; }
}

/// <summary>
/// ISequencedWriter exposes the read sequence and the next read number, while ISequencedReader
/// exposes the next write number; DecodeRecord takes the former and EncodeRecord the latter.
/// </summary>
internal interface ISequencedWriter : ISequenced
{
    ulong NextReadSequence();
}

internal interface ISequencedBase
{
    ulong SequenceNumber { get; }
}

internal interface ISequencedReader : ISequencedBase
{
    ulong NextWriteSequence();
}

internal interface IHandshakeFactory
{
    /// <summary>
    /// Decoding takes an optional record header and payload handler and returns HandshakeParameters
    /// inside a Tls13Result.
    /// </summary>
    Tls13Result<HandshakeParameters> DecodeRecord(Segment<byte> data, Option<RecordHeader> header, Option<IPayloadHandler> handler, ISequencedWriter sequence);
}

internal interface IHandshakeBuilder
{
    /// <summary>
    /// contentType is an AlertLevel, whose values are the record content types, such as Handshake
    /// 22 and ApplicationData 23.
    /// </summary>
    Tls13Result<RecordBytes> EncodeRecord(Segment<byte> data, AlertLevel contentType, Option<WriteSettings> settings, ISequencedReader sequence);

    /// <summary>
    /// version is a NamedGroup, whose named values here are protocol versions: Tls12 is 771
    /// (0x0303) and Tls13 is 772 (0x0304).
    /// </summary>
    Tls13Result<RecordBytes> EncodeRecord(Segment<byte> data, AlertLevel contentType, NamedGroup version, Option<WriteSettings> settings, ISequencedReader sequence);
}
