/*
 * Builds a ContextValue, taking the data before the context, which is the reverse of the
 * constructor's order.
 */
using System.Collections.Concurrent;

internal class ContextFactory {
    public static ContextValue<T0> Create<T0>(T0 data, IExecutionContext context) {
        return new ContextValue<T0>(context, data);
    }
}
