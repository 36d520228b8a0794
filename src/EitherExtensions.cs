/*
 * Gives Either the mapping and chaining operations that C# query syntax looks for. The right value
 * is the one carried forward, and a left is passed through unchanged. Bind is the core: Select and
 * Bimap rebuild a new Either for each side, FlatMap forwards to Bind, and SelectMany runs two
 * Binds in sequence.
 */
using System;

[System.Diagnostics.DebuggerStepThroughAttribute]
internal static class EitherExtensions
{
    public static Either<TLeft, TResult> Select<TLeft, TRight, TResult>(this Either<TLeft, TRight> either, Func<TRight, TResult> selector)
    {
        if (either == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57216));
        }
        if (selector == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127438));
        }
        // The left is rebuilt under the new right type. A selector that returns null makes the
        // constructor throw ArgumentNullException.
        return either.Match<Either<TLeft, TResult>>(
            left => new Either<TLeft, TResult>(left),
            right => new Either<TLeft, TResult>(selector(right)));
    }

    public static Either<TLeftResult, TRightResult> Bimap<TLeft, TRight, TLeftResult, TRightResult>(this Either<TLeft, TRight> either, Func<TLeft, TLeftResult> leftSelector, Func<TRight, TRightResult> rightSelector)
    {
        if (either == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57216));
        }
        if (leftSelector == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127486));
        }
        if (rightSelector == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127438));
        }
        return either.Match<Either<TLeftResult, TRightResult>>(
            left => new Either<TLeftResult, TRightResult>(leftSelector(left)),
            right => new Either<TLeftResult, TRightResult>(rightSelector(right)));
    }

    public static Either<TLeft, TResult> Bind<TLeft, TRight, TResult>(this Either<TLeft, TRight> either, Func<TRight, Either<TLeft, TResult>> binder)
    {
        if (either == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57216));
        }
        if (binder == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127471));
        }
        // The binder's result is returned as is, so a left it produces ends the chain. For a left
        // source the binder never runs.
        return either.Match<Either<TLeft, TResult>>(left => new Either<TLeft, TResult>(left), binder);
    }

    public static Either<TLeft, TResult> FlatMap<TLeft, TRight, TResult>(this Either<TLeft, TRight> either, Func<TRight, Either<TLeft, TResult>> binder)
    {
        return Bind<TLeft, TRight, TResult>(either, binder);
    }

    public static Either<TLeft, TResult> SelectMany<TLeft, TRight, TMiddle, TResult>(this Either<TLeft, TRight> source, Func<TRight, Either<TLeft, TMiddle>> binder, Func<TRight, TMiddle, TResult> combiner)
    {
        if (source == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57216));
        }
        if (binder == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127471));
        }
        if (combiner == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(41231));
        }
        // Example: a source of Right 2, a binder giving Right 3 and a combiner that adds gives
        // Right 5. If the source is a left or the binder returns a left, that left comes back and
        // the combiner is skipped. source.Right is read only in the inner step, which runs only
        // when the source is a right.
        return Bind<TLeft, TMiddle, TResult>(
            Bind<TLeft, TRight, TMiddle>(source, binder),
            middle => new Either<TLeft, TResult>(combiner(source.Right, middle)));
    }
}
