/*
 * Holds exactly one of two values, a left or a right, chosen by which constructor or implicit
 * conversion builds it. IsLeft records the side, and the unused slot keeps its type's default.
 * Match is the single branching point: Switch adapts its actions onto it, and ToString routes each
 * side to its formatter through it. Equality and hashing both depend on the side and on that
 * side's value under the default equality comparer, so equal instances hash alike.
 */
using System;
using System.Collections.Generic;

[System.Diagnostics.DebuggerStepThroughAttribute]
internal class Either<TLeft, TRight> : IEquatable<Either<TLeft, TRight>>
{
    private const string LeftFormat = "Either Left - {0}";
    private const string RightFormat = "Either Right - {0}";
    private bool isLeft;
    private TLeft left;
    private TRight right;

    public Either(TLeft left)
    {
        // When TLeft is a non-nullable value type this comparison is always false, so only null
        // references and empty nullable values are refused.
        if (left == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127336));
        }
        Left = left;
        Right = default(TRight);
        IsLeft = true;
    }

    public Either(TRight right)
    {
        if (right == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127331));
        }
        Right = right;
        Left = default(TLeft);
        IsLeft = false;
    }

    public bool IsLeft
    {
        get
        {
            return isLeft;
        }
        private set
        {
            isLeft = value;
        }
    }

    public bool IsRight
    {
        get
        {
            return !IsLeft;
        }
    }

    public TLeft Left
    {
        get
        {
            return left;
        }
        private set
        {
            left = value;
        }
    }

    public TRight Right
    {
        get
        {
            return right;
        }
        private set
        {
            right = value;
        }
    }

    public bool Equals(Either<TLeft, TRight> other)
    {
        if (ReferenceEquals(null, other))
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // The side is checked first, so a left and a right never compare equal even when their
        // values match.
        if (IsLeft)
        {
            return other.IsLeft && EqualityComparer<TLeft>.Default.Equals(Left, other.Left);
        }
        return other.IsRight && EqualityComparer<TRight>.Default.Equals(Right, other.Right);
    }

    public TResult Match<TResult>(Func<TLeft, TResult> leftFunc, Func<TRight, TResult> rightFunc)
    {
        if (leftFunc == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127261));
        }
        if (rightFunc == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127252));
        }
        if (IsLeft)
        {
            return leftFunc(Left);
        }
        return rightFunc(Right);
    }

    public void Switch(Action<TLeft> leftAction, Action<TRight> rightAction)
    {
        if (leftAction == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127242));
        }
        if (rightAction == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(127295));
        }
        // The actions are wrapped as UnitValue-returning functions so that Match alone picks the
        // side to run; its result is discarded.
        Match<UnitValue>(DelegateExtensions.ToFuncWithArgument<TLeft>(leftAction), DelegateExtensions.ToFuncWithArgument<TRight>(rightAction));
    }

    public static implicit operator Either<TLeft, TRight>(TLeft left)
    {
        return new Either<TLeft, TRight>(left);
    }

    public static implicit operator Either<TLeft, TRight>(TRight right)
    {
        return new Either<TLeft, TRight>(right);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (ReferenceEquals(this, obj))
        {
            return true;
        }
        // The runtime types must match exactly, so an instance of a derived type never equals a
        // base instance with the same contents.
        if (obj.GetType() != GetType())
        {
            return false;
        }
        return Equals((Either<TLeft, TRight>)obj);
    }

    public override int GetHashCode()
    {
        int hash = GetType().GetHashCode();
        // Multiplication binds tighter than XOR, so this is (typeHash * 397) ^ valueHash. Only the
        // stored side's value feeds in, which agrees with Equals.
        hash = IsLeft
            ? hash * 397 ^ EqualityComparer<TLeft>.Default.GetHashCode(Left)
            : hash * 397 ^ EqualityComparer<TRight>.Default.GetHashCode(Right);
        return hash;
    }

    public static bool operator ==(Either<TLeft, TRight> first, Either<TLeft, TRight> second)
    {
        // object.Equals returns true for two nulls and false when only one is null; otherwise it
        // calls the virtual Equals above.
        return object.Equals(first, second);
    }

    public static bool operator !=(Either<TLeft, TRight> first, Either<TLeft, TRight> second)
    {
        return !object.Equals(first, second);
    }

    public override string ToString()
    {
        // Match sends a left to FormatLeft and a right to FormatRight, and each fills a looked-up
        // format string with the stored value.
        return Match<string>(FormatLeft, FormatRight);
    }

    private string FormatLeft(TLeft value)
    {
        return StringUtilities.Format(StringLookup.GetString(127283), new object[] { Left });
    }

    private string FormatRight(TRight value)
    {
        return StringUtilities.Format(StringLookup.GetString(127265), new object[] { Right });
    }
}
