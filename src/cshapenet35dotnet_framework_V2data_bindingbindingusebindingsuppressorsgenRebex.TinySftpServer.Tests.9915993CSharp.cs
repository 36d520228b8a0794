/*
 * Extension methods that turn delegates into new delegates or tasks. They cover caching results,
 * trying a chain of fallbacks until one yields non-null, fixing leading arguments, composing
 * functions, combining predicates, and catching exceptions synchronously or asynchronously. Most
 * public methods check their arguments up front and return a lambda that captures them, so the
 * wrapped delegate runs only when the returned one is invoked. The exception helpers build on one
 * another: TryCatch is the synchronous core, ExecuteOrDefault and InvokeSafely sit on it, and the
 * async Catch/Invoke helpers send faults to a handler after the awaited call. The variants that
 * swallow errors pass the exception to HandleException and return a default value or a completed
 * task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// DebuggerStepThrough makes the debugger step over these wrappers and into the user delegates they
/// call.
/// </summary>
[DebuggerStepThrough]
internal static class DelegateExtensions
{
    public static Func<TResult> MemoizeOnce<TResult>(
                this Func<TResult> @this)
    {
        if (@this == null) { throw new ArgumentNullException(StringLookup.GetString(127456)); }
        var done = false;
        TResult value = default;

        return () =>
        {
            if (done) { return value; }
            var result = @this();
            value = result;
            done = true;
            return result;
        };
    }

    public static Func<TArg, TResult> MemoizeConcurrent<TResult, TArg>(
                this Func<TArg, TResult> @this)
    {
        var results = new ConcurrentDictionary<TArg, TResult>();

        return
        arg => results.TryGetValue(arg, out TResult value) ?
        value : results.GetOrAdd(arg, @this(arg));
    }

    public static Func<TResult> WithFallbackEnumerable<TResult>(
                this Func<TResult> @this,
                IEnumerable<Func<TResult>> others)
    where TResult : class
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127375)); }
        if (others == null) { throw new
        ArgumentNullException(StringLookup.GetString(127365)); }
        return
        () => @this() ?? (others.ToArray().FirstOrDefaultResult());
    }

    public static Func<TResult> WithFallbacks<TResult>(
                this Func<TResult> @this,
                params Func<TResult>[] others)
    where TResult : class
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127375)); }
        if (others == null) { throw new
        ArgumentNullException(StringLookup.GetString(127365)); }
        var hasOthers = others.Length > 0;
        return
        () => @this() ??
        (hasOthers ? others[0].WithFallbackEnumerable(others.Skip(1))() : default(TResult));
    }

    public static Func<TArg, TResult> WithFallbackFunc<TArg, TResult>(
                this Func<TArg, TResult> @this,
                params Func<TArg, TResult>[] others)
    where TResult : class
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127375)); }
        if (others == null) { throw new
        ArgumentNullException(StringLookup.GetString(127365)); }
        return
        arg => @this.BindArgument(arg)
            .WithFallbackEnumerable(others.Select(other => other.BindArgument(arg)))();
    }

    /// <summary>
    /// arg is fixed when the delegate is built, so every call passes that same value.
    /// </summary>
    public static Func<TResult> BindArgument<TArg, TResult>(
                this Func<TArg, TResult> @this, TArg arg)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        return () => @this(arg);
    }

    /// <summary>
    /// Adapts an Action to a Func so it can go through result-based helpers such as TryCatch; after
    /// the action completes, the result is UnitValue.Instance.
    /// </summary>
    public static Func<UnitValue> ToFunc(this Action @this)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(26626)); }
        return () => { @this(); return UnitValue.Instance; };
    }

    public static Func<TArg, UnitValue> ToFuncWithArgument<TArg>(
                this Action<TArg> @this)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(26626)); }
        return arg => { @this(arg); return UnitValue.Instance; };
    }

    public static Func<TSource, TResult> ComposeWith<TSource, TIntermediate, TResult>(
                this Func<TSource, TIntermediate> @this,
                Func<TIntermediate, TResult> next)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127375)); }
        if (next == null) { throw new
        ArgumentNullException(StringLookup.GetString(127405)); }
        return arg => next(@this(arg));
    }

    public static TResult InvokeChecked<TArg, TResult>(
                this Func<TArg, TResult> @this, TArg arg)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(62646)); }
        return @this(arg);
    }

    /// <summary>
    /// Partial application: first is captured when the delegate is built and placed before the
    /// remaining arguments on every call. The sibling methods below do the same for delegates with
    /// more parameters.
    /// </summary>
    public static Func<T2, TResult> BindFirstOfThree<T1, T2, TResult>(
                this Func<T1, T2, TResult> @this, T1 first)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(62646)); }
        return arg2 => @this(first, arg2);
    }

    public static Func<T2, T3, TResult> BindFirstOfFour<T1, T2, T3, TResult>(
                this Func<T1, T2, T3, TResult> @this, T1 first)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(62646)); }
        return (arg2, arg3) => @this(first, arg2, arg3);
    }

    public static Func<T2, T3, T4, TResult> BindFirstOfFive<T1, T2, T3, T4, TResult>(
                this Func<T1, T2, T3, T4, TResult> @this, T1 first)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(62646)); }
        return (arg2, arg3, arg4) => @this(first, arg2, arg3, arg4);
    }

    public static Func<T2, T3, T4, T5, TResult> BindFirstOfSix<T1, T2, T3, T4, T5, TResult>(
                this Func<T1, T2, T3, T4, T5, TResult> @this, T1 first)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(62646)); }
        return (arg2, arg3, arg4, arg5) => @this(first, arg2, arg3, arg4, arg5);
    }

    public static Func<bool> AndAlso(
                this Func<bool> @this, Func<bool> other)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127394)); }
        if (other == null) { throw new
        ArgumentNullException(StringLookup.GetString(127568)); }
        return () => @this() && other();
    }

    public static Func<TArg, bool> AndAlsoPredicate<TArg>(
                this Func<TArg, bool> @this, Func<TArg, bool> other)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127394)); }
        if (other == null) { throw new
        ArgumentNullException(StringLookup.GetString(127568)); }
        return arg => @this(arg) && other(arg);
    }

    public static Func<bool> OrElse(
                this Func<bool> @this, Func<bool> other)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127394)); }
        if (other == null) { throw new
        ArgumentNullException(StringLookup.GetString(127568)); }
        return () => @this() || other();
    }

    public static Func<Task<TResult>> ToTask<TResult>(
                this Func<TResult> @this)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127456)); }
        return () =>
        {
            var completion = new TaskCompletionSource<TResult>();
            try
            {
                var result = @this();
                completion.TrySetResult(result);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            return completion.Task;
        };
    }

    /// <summary>
    /// Any exception from that goes to handler, and the handler's return value becomes the result.
    /// An exception thrown by the handler itself is not caught here and reaches the caller.
    /// </summary>
    public static TResult TryCatch<TResult>(
                this Func<TResult> that,
                Func<Exception, TResult> handler)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }
        try { return that(); } catch (Exception ex)
        { return handler(ex); }
    }

    /// <summary>
    /// The null check on that comes from TryCatch. On failure, the exception is passed to
    /// HandleException and default(TResult) is returned, for example null for a reference type or 0
    /// for int.
    /// </summary>
    public static TResult ExecuteOrDefault<TResult>(
                this Func<TResult> that)
    => that.TryCatch(ex => { HandleException(ex); return default(TResult); });

    public static void InvokeSafely(this Action that)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(26626)); }
        // ToFunc lets ExecuteOrDefault run the action; the UnitValue result is discarded, and any
        // exception goes to HandleException instead of the caller.
        that.ToFunc().ExecuteOrDefault();
    }

    public static Func<TResult> CatchWith<TResult>(
                this Func<TResult> that,
                Func<Exception, TResult> handler)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }
        // Deferred form of TryCatch: nothing runs until the returned delegate is invoked, and each
        // invocation gets its own try/catch.
        return () => that.TryCatch(handler);
    }

    public static Func<UnitValue> CatchWithVoid<T>(
                this Func<UnitValue> that,
                Func<Exception, UnitValue> handler)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }
        return () => that.TryCatch(handler);
    }

    public static Func<UnitValue> CatchWithHandler<T>(
                this Action that,
                Action<Exception> handler)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(127602)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127587)); }
        // The action and the exception handler are both adapted to UnitValue-returning functions
        // so TryCatch can combine them. The delegate yields UnitValue.Instance whether the action
        // succeeded or the handler ran.
        return () => that.ToFunc()
            .TryCatch(handler.ToFuncWithArgument());
    }

    /// <summary>
    /// This wrapper is not async, so its null checks throw at the call itself rather than being
    /// stored in the returned task.
    /// </summary>
    public static Task CatchAsync(
                this Func<Task> that,
                Func<Exception, Task> handler)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }
        return CatchAsyncCore(that, handler);
    }

    public static Task<TResult> CatchAsyncResult<TResult>(
                this Func<Task<TResult>> that,
                Func<Exception, Task<TResult>> handler)
    {
        if (that == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }
        return CatchAsyncCore(that, handler);
    }

    /// <summary>
    /// Turns any failure of the task-returning delegate into a task carrying default(TResult),
    /// after HandleException receives the exception.
    /// </summary>
    public static Task<TResult> CatchAsyncDefault<TResult>(
                this Func<Task<TResult>> that)
    => that.CatchAsyncResult(ex =>
    {
        HandleException(ex);
        return CompletedTasks.FromResult(default(TResult));
    });

    public static async Task InvokeWithCatchAsync<T0>(
                this Func<T0, Task> @this, T0 arg,
                Func<Exception, Task> handler)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }

        Exception exception = null;
        try
        {
            await TaskExtensions2.ConfigureAwait(@this(arg), false);
            return;
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        // Reached only when the try block threw, because success returns early. The handler runs
        // outside the catch block, and any exception it raises faults the returned task.
        await TaskExtensions2.ConfigureAwait(handler(exception), false);
    }

    public static async Task InvokeWithCatchAsyncTwo<T0, T1>(
                this Func<T0, T1, Task> @this,
                T0 arg0, T1 arg1,
                Func<Exception, Task> handler)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(127418)); }
        if (handler == null) { throw new
        ArgumentNullException(StringLookup.GetString(127554)); }

        Exception exception = null;
        try
        {
            await TaskExtensions2.ConfigureAwait(@this(arg0, arg1), false);
            return;
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        await TaskExtensions2.ConfigureAwait(handler(exception), false);
    }

    public static Task InvokeSafelyAsync<T0>(
                this Func<T0, Task> @this, T0 arg)
    => @this.InvokeWithCatchAsync(arg, ex =>
    {
        HandleException(ex);
        return CompletedTasks.Completed;
    });

    public static Task InvokeSafelyAsyncTwo<T0, T1>(
                this Func<T0, T1, Task> @this,
                T0 arg0, T1 arg1)
    => @this.InvokeWithCatchAsyncTwo(arg0, arg1, ex =>
    {
        HandleException(ex);
        return CompletedTasks.Completed;
    });

    public static Func<T0, T1, Task> MakeSafe<T0, T1>(this Func<T0, T1, Task> @this)
    => (arg0, arg1) => @this.InvokeSafelyAsyncTwo(arg0, arg1);

    /// <summary>
    /// Swallowing variant for a parameterless task delegate, built on CatchAsync, so a null that
    /// still throws at the call.
    /// </summary>
    public static Task SwallowAsync(this Func<Task> that)
    => that.CatchAsync(ex =>
    {
        HandleException(ex);
        return CompletedTasks.Completed;
    });

    public static Task ThenAsync(
                this Task @this,
                Func<Task> f)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(58665)); }
        if (f == null) { throw new
        ArgumentNullException(StringLookup.GetString(127505)); }

        // Arguments are checked before ThenAsyncCore runs, so a null throws at the call rather
        // than faulting the task.
        return ThenAsyncCore(@this, f);
    }

    public static Task<T0> ThenAsyncResult<T0>(
                this Task<T0> @this,
                Func<Task> f)
    {
        if (@this == null) { throw new
        ArgumentNullException(StringLookup.GetString(58665)); }
        if (f == null) { throw new
        ArgumentNullException(StringLookup.GetString(127505)); }

        return ThenAsyncCore(@this, f);
    }

    /// <summary>
    /// A throw from that() lands in the same catch as a faulted task, because the call happens
    /// inside the try block.
    /// </summary>
    private static async Task CatchAsyncCore(
                Func<Task> that,
                Func<Exception, Task> handler)
    {
        Exception exception = null;
        try
        {
            await TaskExtensions2.ConfigureAwait(that(), false);
            return;
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        await TaskExtensions2.ConfigureAwait(handler(exception), false);
    }

    private static async Task<TResult> CatchAsyncCore<TResult>(
                Func<Task<TResult>> that,
                Func<Exception, Task<TResult>> handler)
    {
        Exception exception = null;
        try
        {
            return await TaskExtensions2.ConfigureAwait2(that(), false);
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        // On failure, the handler's awaited value becomes the result; for example,
        // CatchAsyncDefault supplies default(TResult).
        return await TaskExtensions2.ConfigureAwait2(handler(exception), false);
    }

    /// <summary>
    /// Runs f after task finishes, much like a finally step. A fault or cancellation is first
    /// passed to HandleException so that f still runs. The second await then observes the finished
    /// task again, so its original fault surfaces after f succeeds; if f faults, that exception
    /// surfaces instead.
    /// </summary>
    private static async Task ThenAsyncCore(
                Task task,
                Func<Task> f)
    {
        try
        {
            await TaskExtensions2.ConfigureAwait(task, false);
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
        await TaskExtensions2.ConfigureAwait(f(), false);
        await TaskExtensions2.ConfigureAwait(task, false);
    }

    /// <summary>
    /// Same ordering as the non-generic core: the second await returns the task's value, or
    /// rethrows its fault, once f has run.
    /// </summary>
    private static async Task<T0> ThenAsyncCore<T0>(
                Task<T0> task,
                Func<Task> f)
    {
        try
        {
            await TaskExtensions2.ConfigureAwait2(task, false);
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
        await TaskExtensions2.ConfigureAwait(f(), false);
        return await TaskExtensions2.ConfigureAwait2(task, false);
    }

    /// <summary>
    /// Invokes the delegates in array order and returns the first non-null result, without invoking
    /// the later ones. An empty array, or results that are all null, give null.
    /// </summary>
    static T0 FirstOrDefaultResult<T0>(
                this Func<T0>[] delegates)
    where T0 : class
    {
        foreach (var @this in delegates)
        {
            T0 result;

            if ((result = @this()) != null) { return result; }
        }
        return default;
    }

    /// <summary>
    /// Receives the exceptions swallowed by ExecuteOrDefault, CatchAsyncDefault, the InvokeSafely
    /// methods, SwallowAsync and ThenAsyncCore. It returns without rethrowing, so those callers
    /// carry on.
    /// </summary>
    static void HandleException(Exception ex) { }
}
