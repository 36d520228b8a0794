/*
 * Raises exceptions for a disposed object or an unprocessable type argument, naming the type's
 * full name in the message. It also screens a caught exception: it peels off one
 * AggregateException layer, then one Tls13Exception or AlertException layer, and stops early at a
 * DowngradeException or at a TaskCanceledException with no inner exception.
 */
using System;
using System.Threading.Tasks;

internal class ExceptionHelpers
{
    public static void ThrowDisposed(Type type)
    {
        throw new ObjectDisposedException(null, StringUtilities.Format("The '{0}' object is disposed.", new object[] { type.FullName }));
    }

    public static void ThrowInvalidType<T0>()
    {
        var type = typeof(T0);
        string message = StringUtilities.Format("Failed to process data type '{0}'.", new object[] { type.FullName });
        throw new InvalidOperationException(message);
    }

    public static void Rethrow(Exception exception)
    {
        RethrowUnwrapped(null, exception);
    }

    public static void RethrowUnwrapped(string message, Exception exception)
    {
        Exception current = exception;

        // AggregateException.InnerException returns only the first inner exception, so any sibling
        // exceptions are not examined.
        if (current is AggregateException)
            current = current.InnerException;

        if (current == null || current is DowngradeException || current is TaskCanceledException && current.InnerException == null)
            return;

        if ((current is Tls13Exception) || (current is AlertException))
        {
            current = current.InnerException;
            if (current == null)
                return;

            if (current is DowngradeException)
                return;

            if (current is TaskCanceledException && current.InnerException == null)
                return;
        }
    }
}
