/// <summary>
/// Reads one chunk of bytes from an async source into a buffer that can be reused across calls. The
/// reader delegate from CreateChunkReader asks GetBuffer for a buffer, fills it, and returns the
/// bytes read together with a ReceiveBufferState. That state holds the unused rest of the buffer
/// and the collector it belongs to, and the next call passes it back in.
/// </summary>
internal static class ChunkReaderNode {
    private const int HeaderSize = 5;
    public const int MaxChunkSize = 16640;

    public static System.Func<EntryCollector, ChunkReaderNode.ReceiveBufferState, IExecutionContext, System.Threading.Tasks.Task<ResultBox<ChunkReaderNode.ReceiveBufferState, Tls13Result<Segment<byte>>>>> CreateChunkReader(IAsyncSource stream) {
        if (stream == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(60003));
        }

        return new System.Func<EntryCollector, ChunkReaderNode.ReceiveBufferState, IExecutionContext, System.Threading.Tasks.Task<ResultBox<ChunkReaderNode.ReceiveBufferState, Tls13Result<Segment<byte>>>>>(async (state, recvState, ctx) => {
            var workingState = state.ComputeOffset(HeaderSize);
            // The request is the collector's offset for a five-byte header, capped at
            // MaxChunkSize: an offset of 20000 gives 16640, and one of 300 gives 300.
            var localBufferSize = System.Math.Min(MaxChunkSize, workingState);
            var outputBuffer = ChunkReaderNode.GetBuffer(state, recvState, localBufferSize);
            var currentByteCount = 0;
            var remainingByteCount = localBufferSize;
            var currentBuffer = outputBuffer.Slice(0, localBufferSize);
            // Reads until the window is full, moving the window past each read's bytes, so a short
            // read is followed by further reads.
            while (remainingByteCount > 0) {
                var bytesRead = await TaskExtensions2.ConfigureAwait2(StreamExtensions2.ReadSegmentAsync(stream, (System.ArraySegment<byte>)currentBuffer, state.Delay, state.CancellationToken), false);
                currentByteCount += bytesRead;
                remainingByteCount -= bytesRead;
                // A zero-byte read ends the loop. If nothing was read at all, the call fails and
                // returns an empty state; otherwise the partial data is returned.
                if (bytesRead == 0) {
                    if (currentByteCount == 0) {
                        var streamError = new Tls13Error(OptionBase.None<CipherSpec2>(), (Option<System.Exception>)(System.Exception) new Tls13GeneralException(), true);
                        return ResultFactory.CreateValue<Tls13Result<Segment<byte>>, ChunkReaderNode.ReceiveBufferState>(new ChunkReaderNode.ReceiveBufferState(), MonadExtensions.ToResult<Segment<byte>>(streamError));
                    }

                    break;
                }

                currentBuffer = currentBuffer.Slice(bytesRead);
            }

            state.Limit = new System.Nullable<int>(0);
            // Only the filled prefix goes to the caller and only the remainder is kept, so the
            // next call cannot overwrite delivered bytes. For example, 100 bytes read into a
            // 16640-byte array leave 16540 bytes for reuse.
            var stateUpdate = MonadExtensions.Wrap(outputBuffer.Slice(0, currentByteCount));
            outputBuffer = outputBuffer.Slice(currentByteCount);
            var newState = new ChunkReaderNode.ReceiveBufferState(state, outputBuffer);
            return ResultFactory.CreateValue(newState, stateUpdate);
        });
    }

    private static Segment<byte> GetBuffer(EntryCollector state, ChunkReaderNode.ReceiveBufferState recvState, int localBufferSize) {
        // Reuse needs a set state from the same collector with room for the whole request;
        // otherwise a MaxChunkSize array is rented from the shared pool.
        if (recvState.HasValue && recvState.IsOwnedBy(state) && recvState.Data.Count >= localBufferSize) {
            return recvState.Data;
        }

        return (Segment<byte>)ObjectPool<byte>.Shared.Rent(MaxChunkSize);
    }

    internal struct ReceiveBufferState {
        private EntryCollector owner;
        private Segment<byte> data;
        private bool hasValue;

        public ReceiveBufferState(EntryCollector state, Segment<byte> recvStateBuffer) : this() {
            if (state == null) {
                throw new System.ArgumentNullException(StringLookup.GetString(59924));
            }

            this.Owner = state;
            this.Data = recvStateBuffer;
            this.HasValue = true;
        }

        public EntryCollector Owner {
            get {
                return this.owner;
            }

            private set {
                this.owner = value;
            }
        }

        public Segment<byte> Data {
            get {
                return this.data;
            }

            private set {
                this.data = value;
            }
        }

        public bool HasValue {
            get {
                return this.hasValue;
            }

            private set {
                this.hasValue = value;
            }
        }

        public bool IsOwnedBy(EntryCollector newState) {
            return object.Equals(this.Owner, newState);
        }
    }
}
