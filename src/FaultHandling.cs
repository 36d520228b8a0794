/// <summary>
/// Classifies a Tls13Error by its optional exception and alert. Each method uses Match, whose first
/// lambda handles a present value and whose second handles absence. The cancellation checks compare
/// an OperationCanceledException against the operation's cancellation source, which separates a
/// requested cancel from an unexpected one. Two methods convert the error into an exception or an
/// alert record.
/// </summary>
internal static class FaultHandling
{
    public static bool HasAjeFailure(this Tls13Error error)
    {
        if (error == null)
            throw new System.ArgumentNullException("EnclosingExceptionFilterBuilder");

        return error.Exception.Match(
            ex => ex is Tls13GeneralException,
            () => false);
    }

    public static bool HasQdFailure(this Tls13Error error)
    {
        if (error == null)
            throw new System.ArgumentNullException("EnclosingExceptionFilterBuilder");

        return error.Exception.Match(
            ex => ex is DowngradeException,
            () => false);
    }

    public static System.Exception CaptureUnlessCancelled(this Tls13Error error, TransferOperation cancellationToken)
    {
        if (error == null)
            throw new System.ArgumentNullException("EnclosingExceptionFilterBuilder");

        return error.Exception.Match<System.Exception>(
            ex =>
            {
                var oce = ex as System.OperationCanceledException;
                // An OperationCanceledException, TaskCanceledException included, is returned
                // untouched only when no cancellation was requested; a requested one falls through
                // and gets wrapped.
                if (oce != null && !cancellationToken.CancellationSource.IsCancellationRequested)
                    return ex;
                if (ex is DowngradeException)
                    return ex;

                // Any other exception, such as an IOException, becomes an AlertException that
                // carries the error's message and keeps the original as its inner exception.
                return AlertException.Create(error.Message, ex);
            },
            () =>
                AlertException.Create(string.IsNullOrEmpty(error.Message) ? error.Alert.ToString() : error.Message, null));
    }

    public static bool IsUnexpectedCancellation(this Tls13Error error, TransferOperation cancellationToken)
    {
        if (error == null)
            throw new System.ArgumentNullException("EnclosingExceptionFilterBuilder");

        return error.Exception.Match(
            ex => ex is System.OperationCanceledException && !cancellationToken.CancellationSource.IsCancellationRequested,
            () => false);
    }

    public static bool HasNoSuccess(this Tls13Error error)
    {
        return error.Alert.Match(
            alert => alert.Second == AlertCode.CloseNotify,
            () => false);
    }

    public static CipherSpec2 ToFailureResult(this Tls13Error error)
    {
        if (error == null)
            throw new System.ArgumentNullException("EnclosingExceptionFilterBuilder");

        // An alert already on the error wins; otherwise a fatal alert is built whose code comes
        // from the exception, or InternalError when there is none.
        return error.Alert.Match(
            alert => alert,
            () => new CipherSpec2(TlsAlertLevel.Fatal, error.Exception.Match(
                ex => ExceptionAlertExtensions.GetAlertDescription(ex),
                () => AlertCode.InternalError)));
    }

    public static bool IsFaultedNotCancelled(this Tls13Error error)
    {
        if (error == null)
            throw new System.ArgumentNullException("EnclosingExceptionFilterBuilder");

        // An error still marked active never counts as faulted, and with no exception present the
        // result is true.
        if (error.IsActive)
            return false;

        return error.Exception.Match(
            ex => !(ex is System.OperationCanceledException),
            () => true);
    }
}
