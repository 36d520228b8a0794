/// <summary>
/// Handles handshake input that asks for more data by setting how many bytes the collector stored
/// in the context's RetryPolicy should read next. HasPendingMore and IsEligible decide when a step
/// applies. HandleMoreData and HandleSize set the collector's limit and then return one completed
/// result per context, kept in the context's properties. The delegates and predicates are created
/// lazily and kept in static fields.
/// </summary>
internal class ReceiveMoreDataNode {
    private const string ResultTaskKey = "ReceiveMoreDataNode_ReceiveRequestResultTask";
    private static System.Func<HandshakeParameters, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>> moreDataHandler;
    private static System.Func<HandshakeMessage2, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>> sizeHandler;
    private static System.Func<Tls13Error, bool> errorCheck;
    private static System.Func<HandshakeParameters, bool> pendingCheck;

    public static System.Func<HandshakeParameters, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>> GetMoreDataHandler() {
        if (moreDataHandler == null) {
            moreDataHandler = new System.Func<HandshakeParameters, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>>(HandleMoreData);
        }

        return moreDataHandler;
    }

    public static System.Func<HandshakeMessage2, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>> GetSizeHandler() {
        if (sizeHandler == null) {
            sizeHandler = new System.Func<HandshakeMessage2, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>>(HandleSize);
        }

        return sizeHandler;
    }

    /// <summary>
    /// Error results never count as pending; a value counts only while its status is PartialBody or
    /// PartialHeader.
    /// </summary>
    public static bool HasPendingMore(Tls13Result<HandshakeParameters> input, IExecutionContext ctx) {
        if (errorCheck == null) {
            errorCheck = new System.Func<Tls13Error, bool>(IsErrorEligible);
        }

        System.Func<Tls13Error, bool> errorPredicate = errorCheck;
        if (pendingCheck == null) {
            pendingCheck = new System.Func<HandshakeParameters, bool>(IsPending);
        }

        return input.Match<bool>(errorPredicate, pendingCheck);
    }

    /// <summary>
    /// True only for a successful message whose header type is MoreData.
    /// </summary>
    public static bool IsEligible(Tls13Result<HandshakeMessage2> input, IExecutionContext ctx) {
        if (input.HasValue) {
            return IsMoreDataMessage(input.Value);
        }
        return false;
    }

    /// <summary>
    /// The first call on a context stores a completed task wrapping preState; later calls on that
    /// context get the stored task back, whatever preState they pass.
    /// </summary>
    private static System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>> GetOrCreateResult(EntryCollector preState, IExecutionContext ctx) {
        object cachedResult;
        ctx.Properties.TryGetValue((object)StringLookup.GetString(59984), out cachedResult);
        var task = cachedResult as System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>>;
        if (task != null) {
            return task;
        }

        var workingState = MonadExtensions.Wrap<EntryCollector>(preState);
        var discoResult = TaskExtensions2.ToTask<ResultBox<UnitValue, Tls13Result<EntryCollector>>>(ResultFactory.CreateValue<Tls13Result<EntryCollector>, UnitValue>(UnitValue.Instance, workingState));
        ctx.Properties[(object)StringLookup.GetString(59984)] = (object) discoResult;
        return discoResult;
    }

    private static bool IsMoreDataMessage(HandshakeMessage2 squiggleState) {
        return squiggleState.Header.MessageType == RecordType.MoreData;
    }

    private static System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>> HandleMoreData(HandshakeParameters state, UnitValue input, IExecutionContext ctx) {
        var preState = (object)ctx.RetryPolicy as EntryCollector;
        // The limit is the larger of the collector's current offset and the parameters' flags, so
        // an offset of 10 with flags of 300 gives a limit of 300.
        preState.Limit = new System.Nullable<int>(System.Math.Max(preState.ComputeOffset(0), state.Flags));
        return GetOrCreateResult(preState, ctx);
    }

    private static System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<EntryCollector>>> HandleSize(HandshakeMessage2 squiggleState, UnitValue x, IExecutionContext ctx) {
        var preState = (object)ctx.RetryPolicy as EntryCollector;
        // The limit is the message's body length taken from its 24-bit header field, so a body
        // length of 512 sets the limit to 512.
        UInt24 numBytesAcked = squiggleState.Header.BodyLength;
        preState.Limit = new System.Nullable<int>((int)numBytesAcked);
        return GetOrCreateResult(preState, ctx);
    }

    private static bool IsErrorEligible(Tls13Error err) {
        return false;
    }

    private static bool IsPending(HandshakeParameters state) {
        return state.Status == HandshakeStatus.PartialBody || state.Status == HandshakeStatus.PartialHeader;
    }
}
