/*
 * Serves as the base of a chain of TLS 1.3 handshake steps. Each public ProcessMessage overload
 * checks its argument, then runs the matching virtual BuildResult inside a try/catch that turns
 * any exception into an internal error. The base BuildResult versions reject their message as
 * unexpected, so a subclass accepts only the messages that are valid in its state. A step built
 * from an earlier step shares that step's pending-message queue, ancestor stack, cipher-state
 * dictionary and ticket list by reference, so later steps see what earlier ones stored. Disposing
 * a step disposes the step before it, and the first step of the chain releases the shared cipher
 * states and messages.
 */
using System.Linq;

/// <summary>
/// Two steps are equal when they have the same exact runtime type, the same role (Key) and the same
/// sequence number; the hash code is built from those same two values. Every member except
/// GetHashCode, ToString, ReceiveMessage, EncodeMessage and the MessagesOfType helpers throws once
/// the step has been disposed.
/// </summary>
internal abstract class HandshakeMessage4 : IStreamEntry, System.IDisposable, System.IEquatable<HandshakeMessage4>
{
    private const string ExtensionCountMessage = "Unexpected number of extensions {0}. Expected 1 instance.";
    public const int ExpectedInstanceCount = 1;
    /// <summary>
    /// A handshake transcript is closed by two Finished messages; ReceiveMessage and
    /// PendingUntilFinished stop feeding the writer once they have counted 2.
    /// </summary>
    private const int FinishedMessagesPerHandshake = 2;
    private readonly EntryState kind;
    private readonly IEntryFactory context;
    private readonly IBufferConverter version;
    private readonly EntryKind role;
    private bool disposed;
    /// <summary>
    /// Counts the Finished messages that have been hashed into the writer. It is copied from the
    /// earlier step, not shared, so each step keeps its own count from the moment it was created.
    /// </summary>
    private int finishedCount;
    /// <summary>
    /// The transcript writer. A chained step passes the same writer instance along from the step it
    /// was built from.
    /// </summary>
    private Option<HandshakeWriter> records;
    /// <summary>
    /// The stack is shared across the whole chain, and each constructor pushes its own step onto
    /// it. Enumerating it therefore yields the newest step first and the first step last.
    /// </summary>
    private System.Collections.Generic.Stack<IStreamEntry> ancestors;
    private Option<CipherState> entries;
    private ILogSink logger;
    private System.Collections.Generic.Queue<HandshakeMessage2> pendingMessages;
    /// <summary>
    /// Holds the step this one was built from, which the Parent property returns. It is empty for
    /// the first step, and Dispose(bool) uses that to decide which step frees the shared state.
    /// </summary>
    private Option<IStreamEntry> children;
    /// <summary>
    /// A value of -1 means the number is unset; the SequenceNumber setter accepts a value only
    /// while this field still holds -1.
    /// </summary>
    private long sequenceNumber;
    /// <summary>
    /// Cipher states keyed by their Direction, with at most one per key. The dictionary is shared
    /// by reference with every step that inherits from this one.
    /// </summary>
    private System.Collections.Generic.IDictionary<ItemKey, CipherState> items;
    private SynchronizedList<IssuedTicket> attachments;
    private Option<IssuedTicket> attachmentQueue;
    /// <summary>
    /// True only for a step that should dispose the writer in Dispose(bool).
    /// </summary>
    private bool ownsRecords;

    /// <summary>
    /// Continues the chain from step i, taking over its kind, writer and sequence number and
    /// sharing its collections. The private constructor sets ownsRecords to true whenever a writer
    /// is present, and this line resets it to false, so a chained step never disposes the writer it
    /// inherited.
    /// </summary>
    protected HandshakeMessage4(IEntryFactory a, IBufferConverter b, HandshakeMessage4 i, EntryKind m) : this(a, b, i.Kind, m, i.Records, i.SequenceNumber, (Option<HandshakeMessage4>)i)
    {
        ownsRecords = false;
    }

    /// <summary>
    /// Callers must pass non-null a and b and non-zero values for both enums, or an exception is
    /// thrown. The order of steps matters here: InheritFrom or InitializeState must create or share
    /// the ancestors stack before this step can push itself onto it.
    /// </summary>
    private HandshakeMessage4(IEntryFactory a, IBufferConverter b, EntryState i, EntryKind m, Option<HandshakeWriter> n, long o, Option<HandshakeMessage4> v)
    {
        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(61931));
        if (b == null) throw new System.ArgumentNullException(StringLookup.GetString(64969));
        if (i == 0) throw new System.ArgumentException(StringLookup.GetString(65015));
        if (m == 0) throw new System.ArgumentException(StringLookup.GetString(28668));
        if (n == (Option<HandshakeWriter>)null) throw new System.ArgumentNullException(StringLookup.GetString(58277));

        context = a;
        version = b;
        kind = i;
        role = m;
        records = n;
        // Records ownership: true when a writer is present and false when the option is empty.
        ownsRecords = n.Match(new System.Func<HandshakeWriter, bool>(AlwaysTrue), new System.Func<bool>(AlwaysFalse));
        // When v holds an earlier step, its collections are shared; otherwise the constructor
        // creates fresh, empty ones.
        v.Switch(this.InheritFrom, this.InitializeState);
        ancestors.Push(this);
        sequenceNumber = o;
    }

    /// <summary>
    /// Starts a new chain with no earlier step. Pass -1 for n to leave the sequence number unset so
    /// that a subclass can assign it later.
    /// </summary>
    protected HandshakeMessage4(IEntryFactory a, IBufferConverter b, EntryState i, EntryKind m, long n, Option<HandshakeWriter> o) : this(a, b, i, m, o, n, Option<HandshakeMessage4>.Empty)
    {
    }

    public Option<HandshakeWriter> Records
    {
        get
        {
            this.EnsureNotDisposed();

            return records;
        }
        // A newly assigned writer first receives the body of every pending non-empty message, in
        // arrival order, up to the second Finished message. This lets it catch up on the
        // transcript received so far, and this step then owns it.
        protected set
        {
            this.EnsureNotDisposed();

            records = OptionExtensions.Select(value, new System.Func<HandshakeWriter, HandshakeWriter>(this.ReplayPendingMessages));
            ownsRecords = value.IsSome;
        }
    }

    public ILogSink Logger
    {
        get
        {
            this.EnsureNotDisposed();

            // When no logger is set, a shared null logger is returned, so callers never need a
            // null check.
            return logger ?? NullLogger.Instance;
        }
        internal set
        {
            this.EnsureNotDisposed();

            logger = value;
        }
    }

    protected IEntryFactory Context
    {
        get
        {
            this.EnsureNotDisposed();

            return context;
        }
    }

    public SynchronizedList<IssuedTicket> Attachments
    {
        get
        {
            this.EnsureNotDisposed();

            return attachments;
        }
    }

    /// <summary>
    /// All twelve overloads follow the same pattern: throw on null, then return either the result
    /// of BuildResult or an internal error that wraps the exception it threw. A subclass changes
    /// how a message is handled by overriding BuildResult, not this method.
    /// </summary>
    public Tls13Result<HandshakeContext> ProcessMessage(RecordStore a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), RecordStoreFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(KeyUpdateMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), KeyUpdateFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(KeyExchangeMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), KeyExchangeFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(CertificateMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), CertificateFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(CertificateVerifyMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), CertificateVerifyFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(ServerHelloMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), ServerHelloFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(EncryptedExtensionsMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), EncryptedExtensionsFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(FinishedMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), FinishedFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(NewSessionTicketMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), NewSessionTicketFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(ClientHelloMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), ClientHelloFailed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(EndOfEarlyDataMessage2 a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), EndOfEarlyData2Failed);
    }

    public Tls13Result<HandshakeContext> ProcessMessage(EndOfEarlyDataMessage a)
    {
        this.EnsureNotDisposed();

        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(11992));

        return DelegateExtensions.TryCatch(() => BuildResult(a), EndOfEarlyDataFailed);
    }

    /// <summary>
    /// Returns an empty option when no cipher state is stored under the key.
    /// </summary>
    public virtual Option<CipherState> GetItem(ItemKey a)
    {
        this.EnsureNotDisposed();

        return DictionaryExtensions.GetOrNone(items, a);
    }

    /// <summary>
    /// Removes the entry without disposing it; the caller becomes responsible for the returned
    /// cipher state.
    /// </summary>
    public virtual Option<CipherState> RemoveItem(ItemKey a)
    {
        this.EnsureNotDisposed();

        var b = GetItem(a);

        items.Remove(a);

        return b;
    }

    /// <summary>
    /// Every stored cipher state is disposed and the dictionary is emptied, then Content is reset
    /// to an empty option. The items are shared, so this affects every step in the chain.
    /// </summary>
    public void Dispose2()
    {
        this.EnsureNotDisposed();

        SequenceExtensions.ForEach(items, DisposeItemEntry);

        items.Clear();

        Content = new Option<CipherState>();
    }

    /// <summary>
    /// Calling this a second time does nothing. An exception from Dispose(bool) is only logged at
    /// Verbose level and is not rethrown. In every case the logger is cleared and the step is
    /// marked disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;

        try
        {
            Dispose(true);
        }
        catch (System.Exception b)
        {
            LoggerExtensions.LogFormat(logger ?? NullLogger.Instance, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(65002), b);
        }
        finally
        {
            logger = null;
            disposed = true;
        }
    }

    public bool Equals(HandshakeMessage4 other)
    {
        this.EnsureNotDisposed();

        if (object.ReferenceEquals(null, other)) return false;

        if (object.ReferenceEquals(this, other)) return true;

        // The comparison ignores the message queue and the cipher states.
        if (role == other.role) return sequenceNumber == other.sequenceNumber;

        return false;
    }

    public Option<CipherState> Content
    {
        get
        {
            this.EnsureNotDisposed();

            return entries;
        }
        // Storing a state also puts it into the shared dictionary under its Direction, replacing
        // any entry there without disposing it. Assigning an empty option leaves the dictionary
        // unchanged.
        protected set
        {
            this.EnsureNotDisposed();

            entries = value;
            entries.Switch(this.StoreEntry, NoEntry);
        }
    }

    public long SequenceNumber
    {
        get
        {
            this.EnsureNotDisposed();

            return sequenceNumber;
        }
        protected set
        {
            this.EnsureNotDisposed();

            // The number can be set only once, starting from the unset value -1. For example, a
            // step built with -1 can be set to 5, but a second assignment after that throws
            // InvalidOperationException.
            if (sequenceNumber != -1L) throw new System.InvalidOperationException();

            if (value < 0L) throw new System.ArgumentException(StringLookup.GetString(26928));

            sequenceNumber = value;
        }
    }

    public System.Collections.Generic.IEnumerable<IStreamEntry> Ancestors
    {
        get
        {
            this.EnsureNotDisposed();

            return ancestors;
        }
    }

    public Option<IStreamEntry> Parent
    {
        get
        {
            this.EnsureNotDisposed();

            return children;
        }
    }

    public System.Collections.Generic.IEnumerable<HandshakeMessage2> PendingMessages
    {
        get
        {
            this.EnsureNotDisposed();

            return pendingMessages;
        }
    }

    public EntryState Kind
    {
        get
        {
            this.EnsureNotDisposed();

            return kind;
        }
    }

    public EntryKind Key
    {
        get
        {
            this.EnsureNotDisposed();

            return role;
        }
    }

    public IBufferConverter Version
    {
        get
        {
            this.EnsureNotDisposed();

            return version;
        }
    }

    public Option<IssuedTicket> AttachmentQueue
    {
        get
        {
            this.EnsureNotDisposed();

            return attachmentQueue;
        }
        set
        {
            this.EnsureNotDisposed();

            attachmentQueue = value;
        }
    }

    public virtual System.Collections.Generic.IEnumerable<T0> MessagesOfType<T0>() where T0 : HandshakeMessage2
    {
        return System.Linq.Enumerable.OfType<T0>(pendingMessages);
    }

    /// <summary>
    /// SingleOrDefault throws InvalidOperationException when the queue holds more than one message
    /// of type T0.
    /// </summary>
    public virtual Option<T0> SingleMessageOfType<T0>() where T0 : HandshakeMessage2
    {
        return (Option<T0>)System.Linq.Enumerable.SingleOrDefault<T0>(System.Linq.Enumerable.OfType<T0>(pendingMessages));
    }

    public override bool Equals(object obj)
    {
        this.EnsureNotDisposed();

        if (object.ReferenceEquals(null, obj)) return false;

        if (object.ReferenceEquals(this, obj)) return true;

        if (obj.GetType() == base.GetType()) return Equals((HandshakeMessage4)obj);

        return false;
    }

    public override int GetHashCode()
    {
        // For example, role 3 and sequence number 5 give 3 * 397 = 1191, and 1191 ^ 5 = 1186.
        return (int)role * 397 ^ sequenceNumber.GetHashCode();
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(64944), role);
    }

    /// <summary>
    /// Every message is queued, including empty ones. Only a non-empty message that arrives before
    /// two Finished messages have been counted is hashed into the writer and can add to that count.
    /// Messages that come after the second Finished are queued but never hashed.
    /// </summary>
    public virtual Tls13Result<UnitValue> ReceiveMessage(HandshakeMessage2 a)
    {
        if (a == null) throw new System.ArgumentNullException(StringLookup.GetString(64931));

        if (!a.IsEmpty && !BothFinishedSeen())
        {
            records.Switch(b => b.Update(a.BodyView), NoWriter);

            if (a.Header.MessageType == RecordType.Finished)
            {
                finishedCount++;
            }
        }

        pendingMessages.Enqueue(a);
        return (Tls13Result<UnitValue>)UnitValue.Instance;
    }

    /// <summary>
    /// Serializes the message with the Version converter, stores the bytes in its Body and returns
    /// the same message instance.
    /// </summary>
    public virtual Tls13Result<HandshakeMessage2> EncodeMessage(HandshakeMessage2 a)
    {
        Segment<byte> b = Version.Serialize(a);

        a.Body = b;

        return (Tls13Result<HandshakeMessage2>)a;
    }

    protected virtual void EnsureNotDisposed()
    {
        if (disposed) ExceptionHelpers.ThrowDisposed(base.GetType());
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(EndOfEarlyDataMessage a)
    {
        // When this step already has the Aborted kind it returns itself. Otherwise it
        // asks the factory for a new step of that kind.
        return (Tls13Result<HandshakeContext>)(Key == EntryKind.Aborted ? new HandshakeContext((IStreamEntry)this) : new HandshakeContext(Context.AddEntry(this, EntryKind.Aborted)));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(KeyExchangeMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(CertificateMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(CertificateVerifyMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(ServerHelloMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(FinishedMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(NewSessionTicketMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(ClientHelloMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(EndOfEarlyDataMessage2 a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    /// <summary>
    /// Unlike the other base versions, this one reports an internal error that carries no exception
    /// instead of an unexpected-message error.
    /// </summary>
    protected virtual Tls13Result<HandshakeContext> BuildResult(RecordStore a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(Option<System.Exception>.Empty);
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(KeyUpdateMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    protected virtual Tls13Result<HandshakeContext> BuildResult(EncryptedExtensionsMessage a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.UnexpectedMessage(TlsValues.GetHandshakeTypeName(a.Header.MessageType));
    }

    /// <summary>
    /// Here a holds the offered extensions and b the received ones. Any extension type received
    /// more than once gives IllegalParameter, naming the first such type. Otherwise, any received
    /// type that was never offered gives UnsupportedExtension. For example, offered {A, B} and
    /// received {B, C} reports C, and an empty received list succeeds.
    /// </summary>
    protected Tls13Result<UnitValue> CheckDuplicateExtensions(Segment<TlsExtension> a, Segment<TlsExtension> b)
    {
        var c = b.GroupBy(GroupKey);

        // The grouping is turned into an array so that the calls to Any and First do not regroup
        // the sequence each time.
        var d = c as System.Linq.IGrouping<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType, TlsExtension>[] ?? c.ToArray();

        if (d.Any(HasDuplicates))
        {
            var e = d.First(IsDuplicated);

            return (Tls13Result<UnitValue>)Tls13Error.IllegalParameter(StringLookup.GetString(65106) + StringUtilities.Format(StringLookup.GetString(65051), TlsValues.GetExtensionName(e.Key)));
        }

        var f = b.Select(ReceivedType).Except(a.Select(OfferedType)).ToArray();

        if (!f.Any()) return (Tls13Result<UnitValue>)UnitValue.Instance;

        return (Tls13Result<UnitValue>)Tls13Error.UnsupportedExtension(TlsValues.GetExtensionName(f.First()));
    }

    /// <summary>
    /// Uses the one RecordStore message in the pending queue and returns its context's
    /// MessageHandlers when that is present, or a when it is absent. More than one RecordStore
    /// message in the queue makes SingleMessageOfType throw.
    /// </summary>
    protected CertificateIdentity ResolveAgainstParent(CertificateIdentity a)
    {
        var b = this.SingleMessageOfType<RecordStore>().GetValue().Context;

        return b.MessageHandlers.ValueOr(a);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (ownsRecords)
            {
                records.Switch(DisposeWriter, NoRecords);
            }

            // A chained step passes disposal on to the step it was built from. Only the first
            // step, which has no earlier step, disposes the shared cipher states and messages, so
            // each shared item is released only once.
            children.Switch(DisposeChild, this.DisposeOwnedState);
        }
    }

    /// <summary>
    /// Yields the non-empty messages in queue order. A Finished message is counted even when it is
    /// empty, and the loop stops right after the second one. For example, with the queue [hello,
    /// Finished, Finished, ticket], the ticket is never yielded.
    /// </summary>
    private System.Collections.Generic.IEnumerable<HandshakeMessage2> PendingUntilFinished()
    {
        var b = 0;

        foreach (var c in PendingMessages)
        {
            if (!c.IsEmpty) yield return c;

            if (c.Header.MessageType == RecordType.Finished)
            {
                b++;
            }

            if (b == 2) yield break;
        }

        // Runs only when the loop reaches the end without stopping at the second Finished, and
        // then records how many Finished messages were seen.
        finishedCount = b;
    }

    private bool BothFinishedSeen()
    {
        return finishedCount == 2;
    }

    private static bool AlwaysTrue(HandshakeWriter a)
    {
        return true;
    }

    private static bool AlwaysFalse()
    {
        return false;
    }

    /// <summary>
    /// The queue, ancestor stack, cipher-state dictionary and ticket list are shared by reference.
    /// The current content, Finished count, logger and attachment option are copied as they stand
    /// at this moment.
    /// </summary>
    private void InheritFrom(HandshakeMessage4 a)
    {
        children = (Option<IStreamEntry>)a;
        pendingMessages = a.pendingMessages;
        ancestors = a.ancestors;
        entries = a.Content;
        logger = a.Logger;
        finishedCount = a.finishedCount;
        attachments = a.attachments;
        items = a.items;
        AttachmentQueue = a.AttachmentQueue;
    }

    private void InitializeState()
    {
        pendingMessages = new System.Collections.Generic.Queue<HandshakeMessage2>();
        children = OptionBase.None<IStreamEntry>();
        ancestors = new System.Collections.Generic.Stack<IStreamEntry>();
        entries = new Option<CipherState>();
        finishedCount = 0;
        items = new System.Collections.Generic.Dictionary<ItemKey, CipherState>();
        attachments = new SynchronizedList<IssuedTicket>();
        AttachmentQueue = Option<IssuedTicket>.Empty;
    }

    private HandshakeWriter ReplayPendingMessages(HandshakeWriter a)
    {
        return PendingUntilFinished().Aggregate(a, AppendToWriter);
    }

    private static HandshakeWriter AppendToWriter(HandshakeWriter a, HandshakeMessage2 b)
    {
        a.Update(b.BodyView);

        return a;
    }

    private static Tls13Result<HandshakeContext> RecordStoreFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> KeyUpdateFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> KeyExchangeFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> CertificateFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> CertificateVerifyFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> ServerHelloFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> EncryptedExtensionsFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> FinishedFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> NewSessionTicketFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> ClientHelloFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> EndOfEarlyData2Failed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static Tls13Result<HandshakeContext> EndOfEarlyDataFailed(System.Exception a)
    {
        return (Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(a);
    }

    private static void DisposeItemEntry(System.Collections.Generic.KeyValuePair<ItemKey, CipherState> a)
    {
        a.Value.Dispose();
    }

    /// <summary>
    /// Makes sure at most one cipher state is stored per Direction, so Add cannot throw on a
    /// duplicate key.
    /// </summary>
    private void StoreEntry(CipherState a)
    {
        RemoveItem(a.Direction);

        items.Add(a.Direction, a);
    }

    private static void NoEntry()
    {
    }

    private static void NoWriter()
    {
    }

    private static Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType GroupKey(TlsExtension a)
    {
        return a.ExtensionType;
    }

    /// <summary>
    /// A type that forms a group of more than one extension was received more than once.
    /// </summary>
    private static bool HasDuplicates(System.Linq.IGrouping<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType, TlsExtension> a)
    {
        return a.Count() > 1;
    }

    private static bool IsDuplicated(System.Linq.IGrouping<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType, TlsExtension> a)
    {
        return a.Count() > 1;
    }

    private static Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType ReceivedType(TlsExtension a)
    {
        return a.ExtensionType;
    }

    private static Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType OfferedType(TlsExtension a)
    {
        return a.ExtensionType;
    }

    private static void DisposeWriter(HandshakeWriter a)
    {
        a.Dispose();
    }

    private static void NoRecords()
    {
    }

    private static void DisposeChild(IStreamEntry a)
    {
        a.Dispose();
    }

    /// <summary>
    /// Disposes each cipher state through Unwrap and each pending message, then empties both shared
    /// collections so that no later step can reach the released objects.
    /// </summary>
    private void DisposeOwnedState()
    {
        SequenceExtensions.ForEach(items.Values, DisposeSecret);

        items.Clear();

        SequenceExtensions.ForEach(pendingMessages, DisposeMessage);

        pendingMessages.Clear();
    }

    private static void DisposeSecret(CipherState a)
    {
        a.Unwrap().Dispose();
    }

    private static void DisposeMessage(HandshakeMessage2 a)
    {
        a.Dispose();
    }
}
