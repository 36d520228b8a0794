using System;

/// <summary>
/// Helpers for <see cref="Exception"/> and <see cref="AlertException"/>.
/// </summary>
internal static class ExceptionAlertExtensions
{
    /// <summary>
    /// Returns the alert description of an <see cref="AlertException"/> that holds an alert;
    /// otherwise returns <see cref="AlertCode.InternalError" />.
    /// </summary>
    /// <param name="this">
    /// Any <see cref="Exception" />.
    /// </param>
    /// <returns>
    /// An instance of <see cref="AlertCode" />.
    /// </returns>
    public static AlertCode GetAlertDescription(this Exception @this)
    {
        // Throws for null rather than giving InternalError.
        if (@this == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(27451));
        }

        // Any other exception type, and an AlertException holding no alert, both give
        // InternalError.
        var exception = @this as AlertException;
        if (exception == null)
        {
            return AlertCode.InternalError;
        }

        // The alert's description, taken from its Second part.
        return exception.Alerts.Match(a => a.Second, () => AlertCode.InternalError);
    }
}
