/*
 * Provides an optional-value type, Option<T0>, whose base class holds a none flag set once at
 * construction. The wrapper structs SomeValue and NoneValue convert implicitly into it, and
 * extension methods map, filter, flatten and bind options. Match is the central branch point:
 * OrElse, ValueOrLazy, Switch, Select, Where, Flatten, Bind and BindWith all route through it,
 * passing the held value to one delegate or calling the other. UnitValue gives Switch a return
 * type for Match, and DictionaryExtensions turns a dictionary lookup into an Option.
 * PinnedByteArraySpan pins a byte array when constructed, exposes a raw pointer to the element at
 * its offset until Unpin frees the handle, and converts to and from Segment<byte>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

#region Maybe.cs
[System.Diagnostics.DebuggerStepThrough]
internal abstract class OptionBase
{
	/// <summary>
	/// The flag is fixed here; the private setter keeps it from changing afterwards.
	/// </summary>
	protected OptionBase(bool hasNoValue)
	{
		this.IsNone = hasNoValue;
	}
	public bool IsNone
	{
		get
		{
			return this.isNone;
		}
		private set
		{
			this.isNone = value;
		}
	}
	public bool IsSome
	{
		get
		{
			return !this.IsNone;
		}
	}
	/// <summary>
	/// Rejecting null means an option built through Some never holds null; the SomeValue result
	/// becomes an Option&lt;T&gt; through the implicit operator in Option&lt;T0&gt;.
	/// </summary>
	public static Option<T> Some<T>(T value)
	{
		if (value == null)
		{
			throw new ArgumentNullException();
		}
		return new SomeValue<T>(value);
	}
	/// <summary>
	/// Returns the shared singleton, so every None of one T is the same reference.
	/// </summary>
	public static Option<T> None<T>()
	{
		return Option<T>.Empty;
	}
	public const string NoneLabel = "<None>";
	/// <summary>
	/// Per-instance format string passed to StringUtilities.Format, with the held value as its only
	/// argument, when ToString is called on a Some.
	/// </summary>
	public string ToStringFormat = "<None>";
	protected const string EmptyMessage = "Optional is empty (none).";
	private bool isNone;
}
/// <summary>
/// For a reference type, default(SomeValue&lt;T0&gt;) has a null value, so Value throws for it; for
/// a non-nullable value type the null checks never fire.
/// </summary>
[System.Diagnostics.DebuggerStepThrough]
internal struct SomeValue<T0>
{
	public SomeValue(T0 value)
	{
		if (value == null)
		{
			throw new ArgumentNullException();
		}
		this.value = value;
	}
	public T0 Value
	{
		get
		{
			if (this.value == null)
			{
				throw new InvalidOperationException("Some is not initialized!");
			}
			return this.value;
		}
	}
	private readonly T0 value;
	private const string NotInitializedMessage = "Some is not initialized!";
}
[System.Diagnostics.DebuggerStepThrough]
internal struct NoneValue
{
	public static readonly NoneValue Instance = default(NoneValue);
}
[System.Diagnostics.DebuggerStepThrough]
internal sealed class Option<T0> : OptionBase
{
	/// <summary>
	/// Unlike Some, this constructor does not check for null, so new Option&lt;string&gt;(null) is
	/// IsSome and GetValue returns null.
	/// </summary>
	public Option(T0 some) : base(false)
	{
		this.value = some;
	}
	public Option() : base(true)
	{
	}
	public static Option<T0> Empty
	{
		get
		{
			return Option<T0>.emptyInstance;
		}
	}
	public T0 GetValue()
	{
		if (this.IsNone)
		{
			throw new InvalidOperationException("Value of None cannot be accessed.");
		}
		return this.value;
	}
	/// <summary>
	/// On Some, ReturnSelf hands back this same instance; on None, the fallback delegate runs only
	/// then.
	/// </summary>
	public Option<T0> OrElse(Func<Option<T0>> elseSomeMaybe)
	{
		if (elseSomeMaybe == null)
		{
			throw new ArgumentNullException("elseSomeMaybe");
		}
		return this.Match<Option<T0>>(new Func<T0, Option<T0>>(this.ReturnSelf), elseSomeMaybe);
	}
	/// <summary>
	/// Wraps an already computed option in a lambda so it can reuse OrElse.
	/// </summary>
	public Option<T0> OrElseValue(Option<T0> elseSomeMaybe)
	{
		return this.OrElse(() => elseSomeMaybe);
	}
	public T0 ValueOrLazy(Func<T0> elseSomeValue)
	{
		if (elseSomeValue == null)
		{
			throw new ArgumentNullException("elseSomeValue");
		}
		// The identity delegate is created on first use and cached in a static field, so later
		// calls reuse it; Some returns its value unchanged, and None calls the fallback.
		return this.Match<T0>(Option<T0>.identityFunction ?? (Option<T0>.identityFunction = new Func<T0, T0>(Option<T0>.Identity)), elseSomeValue);
	}
	public T0 ValueOr(T0 elseSomeValue)
	{
		return this.ValueOrLazy(() => elseSomeValue);
	}
	/// <summary>
	/// Both delegates are checked before branching, so a null delegate throws even when its branch
	/// would not run.
	/// </summary>
	public T0_0 Match<T0_0>(Func<T0, T0_0> someFunction, Func<T0_0> noneFunction)
	{
		if (someFunction == null)
		{
			throw new ArgumentNullException("someFunction");
		}
		if (noneFunction == null)
		{
			throw new ArgumentNullException("noneFunction");
		}
		if (this.IsSome)
		{
			return someFunction.Invoke(this.GetValue());
		}
		return noneFunction.Invoke();
	}
	public void Switch(Action<T0> someAction, Action noneAction)
	{
		if (someAction == null)
		{
			throw new ArgumentNullException("someAction");
		}
		if (noneAction == null)
		{
			throw new ArgumentNullException("noneAction");
		}
		// The actions are turned by DelegateExtensions helpers into functions returning UnitValue
		// so Match can run them; the UnitValue result is discarded.
		this.Match<UnitValue>(DelegateExtensions.ToFuncWithArgument<T0>(someAction), DelegateExtensions.ToFunc(noneAction));
	}
	private Option<T0> ReturnSelf(T0 x)
	{
		return this;
	}
	private static T0 Identity(T0 x)
	{
		return x;
	}
	/// <summary>
	/// One empty instance exists per closed generic type, for example one for Option&lt;int&gt; and
	/// another for Option&lt;string&gt;.
	/// </summary>
	private static readonly Option<T0> emptyInstance = new Option<T0>();
	private T0 value;
	private static Func<T0, T0> identityFunction;
	/// <summary>
	/// Every None hashes to 0, and a Some hashes its value with the default comparer, matching how
	/// IsEqualTo compares.
	/// </summary>
	public override int GetHashCode()
	{
		if (this.IsNone)
		{
			return 0;
		}
		return EqualityComparer<T0>.Default.GetHashCode(this.value);
	}
	/// <summary>
	/// Calls IsEqualTo on the left operand, so a null left throws NullReferenceException, while a
	/// null right gives false.
	/// </summary>
	public static bool operator ==(Option<T0> left, Option<T0> right)
	{
		return left.IsEqualTo(right);
	}
	public static bool operator !=(Option<T0> left, Option<T0> right)
	{
		return !left.IsEqualTo(right);
	}
	/// <summary>
	/// A null value becomes Empty instead of a Some; for example, Option&lt;string&gt; o =
	/// (string)null gives IsNone.
	/// </summary>
	public static implicit operator Option<T0>(T0 value)
	{
		if (value != null)
		{
			return new Option<T0>(value);
		}
		return Option<T0>.Empty;
	}
	public static implicit operator Option<T0>(SomeValue<T0> some)
	{
		return new Option<T0>(some.Value);
	}
	public static implicit operator Option<T0>(NoneValue none)
	{
		return Option<T0>.Empty;
	}
	/// <summary>
	/// The checks run in order: null other, same reference, both None, one None, then a value
	/// comparison.
	/// </summary>
	public bool IsEqualTo(Option<T0> other)
	{
		if (object.ReferenceEquals(null, other))
		{
			return false;
		}
		if (object.ReferenceEquals(this, other))
		{
			return true;
		}
		if (this.IsNone && other.IsNone)
		{
			return true;
		}
		if (this.IsNone || other.IsNone)
		{
			return false;
		}
		return EqualityComparer<T0>.Default.Equals(this.value, other.value);
	}
	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (object.ReferenceEquals(this, obj))
		{
			return true;
		}
		// Any two None options are equal here even when their T differs, so
		// Option<int>.Empty.Equals(Option<string>.Empty) is true; both hash to 0, which stays
		// consistent.
		OptionBase other = obj as OptionBase;
		if (other == null)
		{
			return false;
		}
		if (this.IsNone && other.IsNone)
		{
			return true;
		}
		// The runtime types must match before the cast, so a Some of another T gives false instead
		// of throwing.
		if (!(obj.GetType() != base.GetType()))
		{
			return this.IsEqualTo((Option<T0>)obj);
		}
		return false;
	}
	public override string ToString()
	{
		if (this.IsSome)
		{
			return StringUtilities.Format(this.ToStringFormat, new object[]
			{
				this.GetValue()
			});
		}
		return "<None>";
	}
}
[System.Diagnostics.DebuggerStepThrough]
internal static class OptionExtensions
{
	/// <summary>
	/// The mapping result passes through the implicit conversion from T1, so a null result becomes
	/// None; for example, Select(s =&gt; (string)null) yields None.
	/// </summary>
	public static Option<T1> Select<T0, T1>(this Option<T0> option, Func<T0, T1> mapping)
	{
		if (object.ReferenceEquals(option, null))
		{
			throw new ArgumentNullException("option");
		}
		if (mapping == null)
		{
			throw new ArgumentNullException("mapping");
		}
		return option.Match<Option<T1>>((T0 input) => (Option<T1>)mapping.Invoke(input), new Func<Option<T1>>(OptionBase.None<T1>));
	}
	/// <summary>
	/// The kept value passes back through the implicit conversion, so a failing predicate gives
	/// None.
	/// </summary>
	public static Option<T0> Where<T0>(this Option<T0> option, Func<T0, bool> predicate)
	{
		if (object.ReferenceEquals(option, null))
		{
			throw new ArgumentNullException("option");
		}
		if (predicate == null)
		{
			throw new ArgumentNullException("predicate");
		}
		return option.Match<Option<T0>>(delegate(T0 value)
		{
			if (!predicate.Invoke(value))
			{
				return OptionBase.None<T0>();
			}
			return value;
		}, new Func<Option<T0>>(OptionBase.None<T0>));
	}
	/// <summary>
	/// Removes one level of nesting; an outer None and an inner None both give None.
	/// </summary>
	public static Option<T0> Flatten<T0>(this Option<Option<T0>> option)
	{
		if (object.ReferenceEquals(option, null))
		{
			throw new ArgumentNullException("option");
		}
		return option.Match<Option<T0>>((Option<T0> x) => x, new Func<Option<T0>>(OptionBase.None<T0>));
	}
	/// <summary>
	/// The mapping already returns an Option, so its result is passed on as is, with no conversion.
	/// </summary>
	public static Option<T1> Bind<T0, T1>(this Option<T0> option, Func<T0, Option<T1>> mapping)
	{
		if (object.ReferenceEquals(option, null))
		{
			throw new ArgumentNullException("option");
		}
		if (mapping == null)
		{
			throw new ArgumentNullException("mapping");
		}
		return option.Match<Option<T1>>(mapping, new Func<Option<T1>>(OptionBase.None<T1>));
	}
	public static Option<T1> SelectMany<T0, T1>(this Option<T0> option, Func<T0, Option<T1>> mapping)
	{
		return option.Bind(mapping);
	}
	/// <summary>
	/// The reductor combines the original input with the inner value; if either stage is None the
	/// result is None. Because the result is built with new Option&lt;T2&gt;, a null from the
	/// reductor becomes a Some holding null.
	/// </summary>
	public static Option<T2> BindWith<T0, T1, T2>(this Option<T0> option, Func<T0, Option<T1>> mapping, Func<T0, T1, T2> reductor)
	{
		if (object.ReferenceEquals(option, null))
		{
			throw new ArgumentNullException("option");
		}
		if (mapping == null)
		{
			throw new ArgumentNullException("mapping");
		}
		if (reductor == null)
		{
			throw new ArgumentNullException("reductor");
		}
		return option.Match<Option<T2>>(delegate(T0 input)
		{
			Option<T1> inner = mapping.Invoke(input);
			return OptionExtensions.Bind<T1, T2>(inner, (T1 input2) => new Option<T2>(reductor.Invoke(input, input2)));
		}, new Func<Option<T2>>(OptionBase.None<T2>));
	}
	/// <summary>
	/// As an iterator this yields zero or one item, and its null check runs only when enumeration
	/// starts, not when the method is called.
	/// </summary>
	public static IEnumerable<T0> AsEnumerable<T0>(this Option<T0> option)
	{
		if (object.ReferenceEquals(option, null))
		{
			throw new ArgumentNullException("option");
		}
		if (option.IsNone)
		{
			yield break;
		}
		yield return option.GetValue();
	}
}
/// <summary>
/// Every UnitValue is equal to every other: hashes are 0, comparisons give 0, and ==, &gt;= and
/// &lt;= are always true.
/// </summary>
[System.Diagnostics.DebuggerStepThrough]
internal struct UnitValue : IEquatable<UnitValue>, IComparable<UnitValue>
{
	public override int GetHashCode()
	{
		return 0;
	}
	public override bool Equals(object obj)
	{
		return obj is UnitValue;
	}
	public bool Equals(UnitValue other)
	{
		return true;
	}
	public int CompareTo(UnitValue other)
	{
		return 0;
	}
	public override string ToString()
	{
		return "Unit";
	}
	public static bool operator ==(UnitValue lhs, UnitValue rhs)
	{
		return true;
	}
	public static bool operator !=(UnitValue lhs, UnitValue rhs)
	{
		return false;
	}
	public static bool operator >(UnitValue lhs, UnitValue rhs)
	{
		return false;
	}
	public static bool operator >=(UnitValue lhs, UnitValue rhs)
	{
		return true;
	}
	public static bool operator <(UnitValue lhs, UnitValue rhs)
	{
		return false;
	}
	public static bool operator <=(UnitValue lhs, UnitValue rhs)
	{
		return true;
	}
	public static readonly UnitValue Instance = default(UnitValue);
	private const string UnitText = "Unit";
}
internal static class DictionaryExtensions
{
	/// <summary>
	/// A found value goes through the implicit conversion from T1, so a stored null returns None,
	/// just like a missing key.
	/// </summary>
	public static Option<T1> GetOrNone<T0, T1>(this IDictionary<T0, T1> dictionary, T0 key)
	{
		if (dictionary == null)
		{
			throw new ArgumentNullException("dictionary");
		}
		T1 t;
		if (dictionary.TryGetValue(key, out t))
		{
			return t;
		}
		return Option<T1>.Empty;
	}
}
[SecuritySafeCritical]
internal struct PinnedByteArraySpan : IEquatable<PinnedByteArraySpan>
{
	public PinnedByteArraySpan(byte[] array) : this(array, 0, array.Length)
	{
	}
	/// <summary>
	/// The length covers the rest of the array from offset.
	/// </summary>
	public PinnedByteArraySpan(byte[] array, int offset) : this(array, offset, array.Length - offset)
	{
	}
	public PinnedByteArraySpan(byte[] array, int offset, int length)
	{
		if (array == null)
		{
			throw new ArgumentNullException("array");
		}
		if (offset < 0)
		{
			throw new ArgumentOutOfRangeException("offset");
		}
		if (length < 0)
		{
			throw new ArgumentOutOfRangeException("length");
		}
		this.offset = offset;
		this.array = array;
		// The length is clamped to the elements left after offset; for example, an array of 10
		// with offset 4 and length 20 gives 6. An offset beyond the end makes this negative, and
		// the check below throws.
		this.length = Math.Min(length, array.Length - offset);
		if (this.length < 0)
		{
			throw new ArgumentException("length == zero");
		}
		// The array is pinned for as long as the span lives; the handle stays allocated until
		// Unpin is called.
		this.Pin();
	}
	public byte[] Array
	{
		get
		{
			return this.array;
		}
	}
	public int Offset
	{
		get
		{
			return this.offset;
		}
	}
	public int Length
	{
		get
		{
			return this.length;
		}
	}
	/// <summary>
	/// After this, the address from GetPointer is no longer held in place.
	/// </summary>
	public void Unpin()
	{
		this.handle.Free();
	}
	public IntPtr GetPointer()
	{
		return this.pointer;
	}
	/// <summary>
	/// Equality compares the array reference, offset and length, not the contents or the handle.
	/// </summary>
	public bool Equals(PinnedByteArraySpan other)
	{
		return object.ReferenceEquals(this.array, other.array) && this.length == other.length && this.offset == other.offset;
	}
	public override bool Equals(object obj)
	{
		return !object.ReferenceEquals(null, obj) && obj is PinnedByteArraySpan && this.Equals((PinnedByteArraySpan)obj);
	}
	public override int GetHashCode()
	{
		int num = this.array.GetHashCode();
		// Combines the hashes with the multiplier 397 so that array, length and offset each affect
		// the result.
		num = (num * 397 ^ this.length);
		num = (num * 397 ^ this.offset);
		return num;
	}
	/// <summary>
	/// Builds a Segment over the same array without unpinning this span.
	/// </summary>
	public static implicit operator Segment<byte>(PinnedByteArraySpan arraySpan)
	{
		return new Segment<byte>(arraySpan.Array, arraySpan.Offset, arraySpan.Length);
	}
	/// <summary>
	/// Each conversion constructs a new span, which pins again and allocates a new handle that
	/// needs its own Unpin; non-contiguous segments are refused.
	/// </summary>
	public static implicit operator PinnedByteArraySpan(Segment<byte> arrayView)
	{
		if (!arrayView.IsContiguous)
		{
			throw new InvalidOperationException("Could not cast chained (non-contiguous) ArrayView to PinnedByteArraySpan. Consider using Coalesce method before cast.");
		}
		return new PinnedByteArraySpan(arrayView.Array, arrayView.Offset, arrayView.Count);
	}
	public static bool operator ==(PinnedByteArraySpan left, PinnedByteArraySpan right)
	{
		return left.Equals(right);
	}
	public static bool operator !=(PinnedByteArraySpan left, PinnedByteArraySpan right)
	{
		return !left.Equals(right);
	}
	private void Pin()
	{
		this.handle = GCHandle.Alloc(this.array, GCHandleType.Pinned);
		// The pointer addresses the element at Offset, not the start of the array.
		this.pointer = Marshal.UnsafeAddrOfPinnedArrayElement(this.array, this.Offset);
	}
	private const string ChainedCastMessage = "Could not cast chained (non-contiguous) ArrayView to PinnedByteArraySpan. Consider using Coalesce method before cast.";
	private readonly byte[] array;
	private readonly int length;
	private readonly int offset;
	private GCHandle handle;
	private IntPtr pointer;
}
#endregion
