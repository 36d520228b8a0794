/*
 * LINQ-style combinators over Tls13Result, which holds either a Tls13Error or a value and is built
 * by explicit conversion from either. Each method short-circuits through Match: an error is
 * carried forward as an error of the new result type, and only a value reaches the caller's
 * delegate. DebuggerStepThrough makes the debugger step over these helpers.
 */
using System;
using System.Diagnostics;

[DebuggerStepThrough]
internal static class MonadExtensions
{
    public static Tls13Result<T0> ToResult<T0>(this Tls13Error error)
    {
        if (error == null)
            throw new ArgumentNullException("anonymousAwaiter");

        return (Tls13Result<T0>)error;
    }

    public static Tls13Result<T0> Wrap<T0>(this T0 value)
    {
        return (Tls13Result<T0>)value;
    }

    public static Tls13Result<T1> Select<T0, T1>(this Tls13Result<T0> source, Func<T0, T1> selector)
    {
        if (selector == null)
            throw new ArgumentNullException("continuationSync");

        return source.Match<Tls13Result<T1>>(error => (Tls13Result<T1>)error, value => (Tls13Result<T1>)selector(value));
    }

    public static Tls13Result<T1> SelectMany<T0, T1>(this Tls13Result<T0> source, Func<Tls13Error, Tls13Error> errorSelector, Func<T0, T1> selector)
    {
        if (errorSelector == null)
            throw new ArgumentNullException("awaiterBuilder");
        if (selector == null)
            throw new ArgumentNullException("continuationSync");

        // Unlike LINQ's SelectMany, both branches are mapped: the error goes through errorSelector
        // and stays an error, and the value goes through selector.
        return source.Match<Tls13Result<T1>>(error => (Tls13Result<T1>)errorSelector(error), value => (Tls13Result<T1>)selector(value));
    }

    public static Tls13Result<T1> Bind<T0, T1>(this Tls13Result<T0> source, Func<T0, Tls13Result<T1>> binder)
    {
        if (binder == null)
            throw new ArgumentNullException("continuationSync");

        return source.Match<Tls13Result<T1>>(error => (Tls13Result<T1>)error, binder);
    }

    public static Tls13Result<T1> FlatMap<T0, T1>(this Tls13Result<T0> source, Func<T0, Tls13Result<T1>> binder)
    {
        return Bind<T0, T1>(source, binder);
    }

    public static Tls13Result<T2> Bind2<T0, T1, T2>(this Tls13Result<T0> source, Func<T0, Tls13Result<T1>> binder, Func<T0, T1, T2> resultSelector)
    {
        if (binder == null)
            throw new ArgumentNullException("continuationSync");
        if (resultSelector == null)
            throw new ArgumentNullException("select");

        // source.Value is read only inside the second continuation. That continuation runs only
        // when source held a value and binder returned one, so a source of 2 and a binder result
        // of 3 give resultSelector(2, 3).
        return Bind(Bind(source, binder), delegate(T1 value) { return new Tls13Result<T2>(resultSelector(source.Value, value)); });
    }
}
