/// <summary>
/// Builds a step that decodes handshake records from incoming bytes and carries the bytes left over
/// from the previous step in its state. Each call joins the previous state's ThirdBytes with the
/// new input and decodes them through the handshake factory, using the collector found in the
/// context's RetryPolicy. Successful results are recorded in that collector, and the decoded
/// parameters are returned as the next state.
/// </summary>
internal static class ResponseProcessor {
    public static System.Func<Segment<byte>, HandshakeParameters, IExecutionContext, System.Threading.Tasks.Task<ResultBox<HandshakeParameters, Tls13Result<HandshakeParameters>>>> CreateResponseHandler(IHandshakeFactory stream, ILogSink logWriter) {
        if (stream == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(61121));
        }

        if (logWriter == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(27385));
        }

        return new System.Func<Segment<byte>, HandshakeParameters, IExecutionContext, System.Threading.Tasks.Task<ResultBox<HandshakeParameters, Tls13Result<HandshakeParameters>>>>((inputData, inputState, ctx) => {
            var stateUpdate = inputState;
            if (stateUpdate == null) {
                stateUpdate = HandshakeParameters.Default;
            }

            var packetData = SegmentExtensions.Concat<byte>(stateUpdate.ThirdBytes, inputData);
            // With no bytes at all, the step skips decoding and returns the default state as both
            // the next state and a successful result.
            if (packetData.IsEmpty) return TaskExtensions2.ToTask<ResultBox<HandshakeParameters, Tls13Result<HandshakeParameters>>>(ResultFactory.CreateValue<Tls13Result<HandshakeParameters>, HandshakeParameters>(HandshakeParameters.Default, MonadExtensions.Wrap<HandshakeParameters>(HandshakeParameters.Default)));

            var workingState = (object)ctx.RetryPolicy as EntryCollector;
            // The stored header is passed only when the previous decode stopped inside a body;
            // otherwise the decoder gets an empty option.
            var stateResult = stream.DecodeRecord(packetData, stateUpdate.Status == HandshakeStatus.PartialBody ? stateUpdate.Messages : Option<RecordHeader>.Empty, workingState.Roots, workingState.Context);
            ResponseProcessor.LogResult(stateResult, (EntryCollector)(object)ctx.RetryPolicy, logWriter);
            // On a decode error the next state resets to the default, while the error itself is
            // still returned.
            var stateUpdateF = stateResult.Match<HandshakeParameters>(_ => HandshakeParameters.Default, state => state);
            return TaskExtensions2.ToTask<ResultBox<HandshakeParameters, Tls13Result<HandshakeParameters>>>(ResultFactory.CreateValue<Tls13Result<HandshakeParameters>, HandshakeParameters>(stateUpdateF, stateResult));
        });
    }

    private static void LogResult(Tls13Result<HandshakeParameters> protoState, EntryCollector preState, ILogSink logWriter) {
        System.Action<Tls13Error> logNone = _ => { };

        var workingContext = preState;
        // Every successful result is added to the collector; only completed ones are also logged
        // at verbose level, with their SecondBytes.
        System.Action<HandshakeParameters> logVerboseOrNothingFn = data => {
            workingContext.AddEntry(data);
            if (data.Status == HandshakeStatus.Completed) {
                ResponseProcessor.LogVerbose(logWriter, data);
            }
        };
        protoState.Switch(logNone, logVerboseOrNothingFn);
    }

    private static void LogVerbose(ILogSink logWriter, HandshakeParameters state) {
        if (LoggerExtensions.IsEnabled(logWriter, Rebex.LogLevel.Verbose)) {
            LoggerExtensions.LogBuffer(logWriter, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringUtilities.Format(StringLookup.GetString(59912), TlsValues.GetContentTypeName(state.MessageType)), state.SecondBytes);
        }
    }
}
