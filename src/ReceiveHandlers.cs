/// <summary>
/// Builds a receive step that passes a result through unchanged. When the result carries an error
/// that still needs handling, the step logs it, serialises a failure spec, sends it as an alert and
/// then reports the error to a callback. The callback defaults to IgnoreError and is wrapped by
/// MakeSafe before use. The alert send is started without being awaited, and a send failure is
/// reported to the same callback.
/// </summary>
internal static class ReceiveHandlers {
    public static System.Func<Tls13Result<T0>, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<T0>>>> CreateReceiveDelegate<T0>(IAsyncStream rEngine, System.Func<Tls13Error, IExecutionContext, System.Threading.Tasks.Task> onError, SpecWriter data, ILogSink logWriter) {
        if (rEngine == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(59874));
        }

        if (data == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(59791));
        }

        if (logWriter == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(27385));
        }

        var errorHandler = onError ?? new System.Func<Tls13Error, IExecutionContext, System.Threading.Tasks.Task>(ReceiveHandlers.IgnoreError<T0>);
        var handler = DelegateExtensions.MakeSafe<Tls13Error, IExecutionContext>(errorHandler);
        return new System.Func<Tls13Result<T0>, UnitValue, IExecutionContext, System.Threading.Tasks.Task<ResultBox<UnitValue, Tls13Result<T0>>>>(async (state, input, ctx) => {
            System.Exception caught = null;
            try {
                // Every path returns the input result as the output; the delegate acts only
                // through logging, sending and the callback.
                if (state.HasValue) {
                    return ResultFactory.CreateValue<Tls13Result<T0>, UnitValue>(UnitValue.Instance, state);
                }

                var error = state.Error;
                // Only errors that are faulted but not cancelled, and for which TryComplete
                // returns true, are handled; any other error passes through untouched.
                if (!FaultHandling.IsFaultedNotCancelled(error) || !error.TryComplete()) {
                    return ResultFactory.CreateValue<Tls13Result<T0>, UnitValue>(UnitValue.Instance, state);
                }

                ReceiveHandlers.LogError(logWriter, error);
                var source = FaultHandling.ToFailureResult(error);
                // isFinal comes from HasNoSuccess and is passed to the send as its reply flag; the
                // same test also suppresses the error log.
                var isFinal = FaultHandling.HasNoSuccess(error);
                var output = ReceiveHandlers.Serialize(source, data);
                ReceiveHandlers.SendAlert(output, source, rEngine, isFinal, handler);
                // The callback is awaited after the alert send has only been started, so it can
                // run before the send finishes.
                await TaskExtensions2.ConfigureAwait(handler.Invoke(error, ctx), false);
            } catch (System.Exception ex) {
                ExceptionHelpers.Rethrow(ex);
                caught = ex;
            }

            if (caught != null) {
                await TaskExtensions2.ConfigureAwait(handler.Invoke((Tls13Error)caught, ctx), false);
            }

            return ResultFactory.CreateValue<Tls13Result<T0>, UnitValue>(UnitValue.Instance, state);
        });
    }

    private static void LogError(ILogSink logWriter, Tls13Error error) {
        if (LoggerExtensions.IsEnabled(logWriter, Rebex.LogLevel.Error)) {
            // Logs the message if it is non-empty, then the exception if one is present. When an
            // exception is logged the alert is not, so the alert appears only for errors without
            // an exception.
            if (!FaultHandling.HasNoSuccess(error)) {
                if (!string.IsNullOrEmpty(error.Message)) {
                    LoggerExtensions.LogFormat(logWriter, Rebex.LogLevel.Error, StringLookup.GetString(28292), StringLookup.GetString(59839), error.Message);
                }

                if (error.Exception.IsSome) {
                    LoggerExtensions.LogFormat(logWriter, Rebex.LogLevel.Error, StringLookup.GetString(28292), StringLookup.GetString(59839), error.Exception.GetValue());
                    return;
                }

                if (error.Alert.IsSome) {
                    LoggerExtensions.LogFormat(logWriter, Rebex.LogLevel.Error, StringLookup.GetString(28292), StringLookup.GetString(59816), error.Alert.GetValue());
                }
            }
        }
    }

    private static void SendAlert(Segment<byte> output, CipherSpec2 error, IAsyncStream rEngine, bool sendReply, System.Func<Tls13Error, IExecutionContext, System.Threading.Tasks.Task> onError) {
        // The send task is not awaited. The continuation does nothing on success and, on failure,
        // passes the task's exception to onError with an empty transfer context.
        TaskExtensions2.ContinueWithTaskResult<int, System.Threading.Tasks.Task>(rEngine.SendAsync(new PayloadEnvelope(output, AlertLevel.Alert, error), Option<CipherState>.Empty, Option<CipherState>.Empty, sendReply), new System.Func<System.Threading.Tasks.Task<int>, System.Threading.Tasks.Task>(async sendTask => {
            if (!sendTask.IsFaulted) {
                return;
            }

            ExceptionHelpers.Rethrow(sendTask.Exception);
            await TaskExtensions2.ConfigureAwait(onError.Invoke((Tls13Error)(System.Exception)sendTask.Exception, (IExecutionContext)EmptyTransferContext.Empty), false);
        }));
    }

    /// <summary>
    /// Writes the spec with the given SpecWriter into a fresh buffer and returns its bytes as the
    /// alert payload.
    /// </summary>
    private static Segment<byte> Serialize(CipherSpec2 spec, SpecWriter specWriter) {
        var resultBuffer = new BinaryBuffer();
        specWriter.Write(spec, resultBuffer);
        return (Segment<byte>)resultBuffer.ToArray();
    }

    private static System.Threading.Tasks.Task IgnoreError<T0>(Tls13Error _err, IExecutionContext _ctx) {
        return CompletedTasks.Completed;
    }
}
