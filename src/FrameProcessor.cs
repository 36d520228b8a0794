/*
 * Reassembles length-prefixed packets from incoming bytes, hands each one to a subclass, and puts
 * outgoing sends in order. Write collects a 4-byte header and then the payload into one shared
 * buffer, queues each finished packet's length, and starts a thread-pool worker running
 * ProcessQueue. That worker calls ProcessPacket for each queued packet and compacts the buffer.
 * readLock guards the packet queue and buffer offsets between these two threads, while writeLock
 * guards the stream, the closed flag and the send queue. Attach must come before Start, since
 * Start passes the attached stream to OnOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Connection to SFTP client.
/// </summary>
internal abstract class FrameProcessor : ISshWriter {
    /// <summary>
    /// Maximal acceptable packet length.
    /// </summary>
    private const int MaxPacketLength = 0x20000;

    /// <summary>
    /// Holds the header bytes collected so far, since a header may arrive split over several Write
    /// calls; headerLength counts how many of the 4 bytes are present.
    /// </summary>
    private readonly byte[] header;

    private int headerLength;
    private int packetLength;
    /// <summary>
    /// Payload bytes still expected for the current packet; zero or less means the next incoming
    /// bytes belong to a header.
    /// </summary>
    private int remaining;

    private readonly BinaryBuffer packetBuffer;
    /// <summary>
    /// End of the bytes copied into packetBuffer; Position2 marks where the next unprocessed packet
    /// starts, so the bytes between them are received but not yet processed.
    /// </summary>
    private int bufferUsed;

    private readonly object readLock;
    private readonly object writeLock;
    /// <summary>
    /// Lengths of complete packets in arrival order, whose payloads lie back to back in
    /// packetBuffer starting at Position2.
    /// </summary>
    private readonly Queue<int> packets;
    private volatile bool closed;
    /// <summary>
    /// True while a ProcessQueue worker is scheduled or running; it is set and cleared under
    /// readLock so that one worker handles the queue at a time.
    /// </summary>
    private volatile bool processing;
    private volatile bool started;
    private readonly string name;

    private ISshStream stream;

    /// <summary>
    /// Is a writer task running?
    /// </summary>
    private bool writing;
    /// <summary>
    /// Pending write operations.
    /// </summary>
    private readonly Queue<Tuple<ArraySegment<byte>, Action<Exception>>> pendingWrites;

    /// <summary>
    /// Processes command.
    /// </summary>
    /// <returns>
    /// <c>true</c> if processing may continue; otherwise <c>false</c>.
    /// </returns>
    protected abstract bool ProcessPacket(BinaryBuffer packet);

    /// <summary>
    /// Controls session state.
    /// </summary>
    protected virtual void OnOpen(ISshStream stream) {
    }

    protected virtual void OnFinish() {
    }

    /// <summary>Occurs when error is raised.</summary>
    protected virtual void OnError(Exception exception) {
    }
    /// <summary>Constructor</summary>
    public FrameProcessor(string connectionName) {
        this.name = connectionName;
        this.header = new byte[4];
        this.packetBuffer = new BinaryBuffer(new byte[0x20000]);
        this.packetBuffer.Length = 0;
        this.readLock = new object();
        this.writeLock = new object();
        this.packets = new Queue<int>();
        this.pendingWrites = new Queue<Tuple<ArraySegment<byte>, Action<Exception>>>();
    }

    /// <summary>Connection has been closed.</summary>
    public bool IsClosed {
        get { return closed; }
    }

    /// <summary>Connection has been started.</summary>
    public bool IsStarted {
        get { return started; }
    }

    /// <summary>Connection identifier.</summary>
    string ISshWriter.TransportName {
        get { return this.name; }
    }

    int ISshWriter.MaxPacketSize {
        // Shrinks as unprocessed bytes pile up: with 0x20000 (131072) capacity and 1000 bytes
        // buffered it reports 130072.
        get { return 0x20000 - this.bufferUsed; }
    }

    void ISshWriter.SetTerminal(string id, int contentBytesCount, int contentMaxBytesCount) {
    }
    void ISshWriter.Attach(ISshStream stream, string language) {
        this.stream = stream;
    }

    void ISshWriter.Start() {
        // OnOpen runs before started is set, so IsStarted turns true only after the subclass has
        // been given the stream.
        this.OnOpen(this.stream);
        this.started = true;
    }

    private void ProcessQueue(object ignored) {
        try {
            while (true) {
                int length;
                lock (readLock) {
                    // anything to parse?
                    int count = this.packets.Count;
                    if (count == 0) {
                        // Clearing processing under the lock that Write uses to enqueue means a
                        // packet added after this check starts a new worker.
                        this.processing = false;
                        return;
                    }
                    length = this.packets.Dequeue();
                }
                // Position2 is where this packet starts, so this bounds ProcessPacket to the one
                // packet; for example, Position2 0 and length 256 give Length 256.
                packetBuffer.Length = packetBuffer.Position2 + length;
                bool isStillValid = this.ProcessPacket(packetBuffer);
                // Moving Position2 to the packet end, however much ProcessPacket read, makes the
                // next packet start there; in the example, consumed becomes 256.
                int consumed = packetBuffer.Position2 = packetBuffer.Length;
                // parse error? abort!
                if (!isStillValid) {
                    // processing stays set here; a later finished packet meets the closed check in
                    // Write.
                    CloseStream();
                    break;
                }
                // check command end position and its validity
                lock (readLock) {
                    byte[] content = this.packetBuffer.GetBuffer();
                    // Compaction happens when the queue is empty or at least 65536 bytes are
                    // consumed; otherwise the next packet is taken at once, skipping compaction
                    // and the window adjustment.
                    if (this.packets.Count() == 0 || 65536 <= consumed) {
                        // shift to left
                        int toMove = this.bufferUsed - consumed;
                        if (toMove > 0) {
                            Array.Copy(content, consumed, content, 0, toMove);
                            this.bufferUsed = toMove;
                        }
                        else {
                            this.bufferUsed = 0;
                        }
                        this.packetBuffer.Position2 = 0;
                        this.packetBuffer.Length = 0;
                    }
                    else {
                        continue;
                    }
                    lock (writeLock) {
                        // The window is adjusted only after compaction frees space, and under
                        // writeLock so that it does not interleave with sends on the same stream.
                        this.stream.AdjustWindow();
                    }
                }
            }
        }
        catch (Exception exception) {
            // On failure, processing is cleared and the stream is closed, but OnFinish is not
            // called from this path.
            this.OnError(exception);
            lock (readLock) {
                this.processing = false;
            }
            this.CloseStream();
        }
    }

    void ISshWriter.Write(byte[] buffer, int offset, int count) {
        CoreUtilities.ValidateBufferRange(buffer, offset, count);
        try {
            while (count > 0) {
                // length of the header (size of the content)
                if (this.remaining <= 0) {
                    // Takes only as many bytes as the header still lacks: with 2 header bytes held
                    // and 10 offered, it takes 2.
                    int taken = Math.Min(count, 4 - this.headerLength);
                    Array.Copy(buffer, offset, this.header, this.headerLength, taken);
                    this.headerLength += taken;
                    offset += taken;
                    count -= taken;
                    if (this.headerLength != 4) {
                        continue;
                    }
                    // analyze header
                    if (this.header[0] != 0) {
                        // A zero first byte limits lengths to 24 bits.
                        throw new ProtocolException2(StringLookup.GetString(121789));
                    }
                    // Big-endian length from the last three bytes: 00 00 01 00 gives 256, and 00
                    // 02 00 00 gives 131072, the largest accepted.
                    this.packetLength = this.header[1] * 0x10000 + this.header[2] * 0x100 + this.header[3];
                    this.remaining = this.packetLength;
                    if (this.packetLength < 1) {
                        throw new ProtocolException2(StringLookup.GetString(121773));
                    }
                    if (this.packetLength > MaxPacketLength) {
                        throw new ProtocolException2(StringLookup.GetString(107610));
                    }
                    this.headerLength = 0;
                    continue;
                }

                // Move what's in the buffer
                int toMove = Math.Min(this.remaining, count);
                lock (readLock) {
                    // When Length minus bufferUsed is below the chunk, capacity is ensured for the
                    // chunk plus 0x4000 (16384) spare bytes.
                    if (this.packetBuffer.Length - this.bufferUsed < toMove) {
                        this.packetBuffer.EnsureCapacity(this.bufferUsed + toMove + 0x4000);
                    }
                    Array.Copy(buffer, offset, this.packetBuffer.GetBuffer(), this.bufferUsed, toMove);
                    this.bufferUsed += toMove;
                    offset += toMove;
                    count -= toMove;
                    this.remaining -= toMove;

                    // check end
                    if (this.remaining == 0) {
                        // A packet completed after the stream is closed is a protocol error and is
                        // not queued.
                        if (this.closed) {
                            throw new ProtocolException2(StringLookup.GetString(121741));
                        }
                        this.packets.Enqueue(this.packetLength);
                        // start reading thread
                        if (!this.processing) {
                            // Setting processing under readLock before queuing the work item keeps
                            // a second Write from starting a second worker.
                            this.processing = true;
                            ThreadPoolQueue.QueueWorkItem(new WaitCallback(this.ProcessQueue));
                        }
                    }
                }
            }
        }
        catch (Exception exception) {
            // Any failure, including a bad header, goes to OnError, closes the stream and calls
            // OnFinish.
            this.OnError(exception);
            CloseAndFinish();
        }
    }

    /// <summary>Closes connection and signals error EOF.</summary>
    private void CloseStream() {
        lock (this.writeLock) {
            // The closed check under writeLock makes the close happen once; later calls return
            // without touching the stream.
            if (closed) {
                return;
            }
            this.closed = true;
            try {
                stream.Close(null);
            }
            catch (Exception exception) {
                // Close failures are reported rather than rethrown, so CloseAndFinish still
                // reaches OnFinish.
                this.OnError(exception);
            }
        }
    }
    private void CloseAndFinish() {
        this.CloseStream();
        this.OnFinish();
    }

    void ISshWriter.CloseInput() {
        CloseAndFinish();
    }
    void ISshWriter.Close() {
        CloseAndFinish();
    }

    /// <summary>
    /// Carries one send in progress, with its remaining offset, count and callback; Drain reuses
    /// this object for each queued send it takes over.
    /// </summary>
    private sealed class SendState {
        public byte[] array;
        public int offset;
        public int count;
        public bool done;
        public int written;
        public FrameProcessor owner;
        public ArraySegment<byte> segment;
        public Action<Exception> callback;
        /// <summary>
        /// Next cycle iteration step of the writer task.
        /// </summary>
        public void Drain(object o) {
            Tuple<ArraySegment<byte>, Action<Exception>> next = null;
            try {
                // The start time is taken once per send, so the 180-second limit is measured
                // from the start of the send.
                int start = Environment.TickCount;
                while (true) {
                    lock (owner.writeLock) {
                        // When the processor is closed, the send counts as done and its callback
                        // gets null.
                        if (owner.closed) {
                            this.done = true;
                        }
                        else {
                            // Write4 may take fewer bytes than offered; the rest is retried after
                            // a 1 ms sleep.
                            this.written = owner.stream.Write4(array, offset, count);
                            this.offset += written;
                            this.count -= written;
                            if (this.count == 0) {
                                this.done = true;
                                // someone wants to write?
                                if (owner.pendingWrites.Count > 0) {
                                    // The next queued send is taken in the same locked step that
                                    // finishes this one, so writing stays true and no SendAsync
                                    // call can write in between.
                                    next = this.owner.pendingWrites.Dequeue();
                                }
                                else {
                                    this.owner.writing = false;
                                }
                            }
                        }
                    }

                    if (done) {
                        // The callback runs after writeLock is released, so other senders are not
                        // held up by it.
                        callback(null);
                        if (next != null) {
                            // reset settings for the next Write
                            this.done = false;
                            this.segment = next.Item1;
                            this.callback = next.Item2;
                            this.array = this.segment.Array;
                            this.offset = this.segment.Offset;
                            this.count = this.segment.Count;
                            next = null;
                            start = Environment.TickCount;
                            continue;
                        }
                        else {
                            break;
                        }
                    }
                    else {
                        // A send still unfinished 180000 ms (3 minutes) after it started fails.
                        if (Environment.TickCount - start > 180000) {
                            throw new ProtocolException2(StringLookup.GetString(122726));
                        }
                        Thread.Sleep(1);
                        continue;
                    }
                }
            }
            catch (Exception exception) {
                List<Tuple<ArraySegment<byte>, Action<Exception>>> failed;
                lock (owner.writeLock) {
                    // Every queued send is removed and then failed with the same exception after
                    // the current callback, and writing is cleared so later sends write directly.
                    failed = owner.pendingWrites.ToList();
                    owner.pendingWrites.Clear();
                    owner.writing = false;
                }
                this.callback(exception);
                foreach (var item in failed) {
                    item.Item2(exception);
                }
            }
        }
    }

    protected void SendAsync(ArraySegment<byte> buffer, Action<Exception> completed) {
        var state = new SendState { segment = buffer };
        state.owner = this;
        state.callback = completed;
        state.array = state.segment.Array;
        state.offset = state.segment.Offset;
        state.count = state.segment.Count;
        state.done = false;
        lock (writeLock) {
            // After close, the send is dropped and completed is never called.
            if (closed) {
                return;
            }
            // someone writes right now - enqueue operation
            if (this.writing) {
                // Only the segment and callback are queued; Drain rebuilds the offsets when it
                // takes them over.
                this.pendingWrites.Enqueue(new Tuple<ArraySegment<byte>, Action<Exception>>(state.segment, state.callback));
                return;
            }

            // Try to write at once
            state.written = stream.Write4(state.array, state.offset, state.count);
            state.offset += state.written;
            state.count -= state.written;
            // all was written
            if (state.count == 0) {
                state.done = true;
            }
            else {
                this.writing = true;
            }
        }
        if (state.done) {
            state.callback(null);
            return;
        }
        // start a writer thread
        ThreadPoolQueue.QueueWorkItem(new WaitCallback(state.Drain));
        return;
    }
}
