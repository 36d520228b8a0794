/*
 * Adds an extension-method form of the FaultTolerantHandler constructor, passing every argument
 * through unchanged.
 */
using System;
using System.Threading.Tasks;

internal static class HandlerExtensions
{
    public static FaultTolerantHandler<T> CreateFaultTolerant<T>(this IChainedHandler<T, UnitValue> handler, Func<Task> completedCallback, Func<Exception, Task> failedCallback, AtomicFlag interceptFlag)
    {
        return new FaultTolerantHandler<T>(handler, completedCallback, failedCallback, interceptFlag);
    }
}
