using System;

/// <summary>
/// Provides predicates to inspect strings.
/// </summary>
internal static class StringPredicates
{
	/// <summary>
	/// Set once by the static constructor and never replaced, since the setters are private and
	/// only Initialize calls them.
	/// </summary>
	private static Func<string, bool> nonEmptyPredicate;
	private static Func<string, bool> prefixOnePredicate;
	private static Func<string, bool> prefixTwoPredicate;

	/// <summary>
	/// Initializes static data or performs actions that need to be performed once only for the type.
	/// </summary>
	static StringPredicates()
	{
		Initialize();
	}
	
	/// <summary>
	/// A predicate to check whether a string is an non-empty string.
	/// </summary>
	public static Func<string, bool> NonEmptyPredicate
	{
		get
		{
			return nonEmptyPredicate;
		}
		private set
		{
			nonEmptyPredicate = value;
		}
	}

	/// <summary>
	/// A predicate to check whether a string is a non-empty string starting with the first prefix (case-insensitive).
	/// </summary>
	public static Func<string, bool> PrefixOnePredicate
	{
		get
		{
			return prefixOnePredicate;
		}
		private set
		{
			prefixOnePredicate = value;
		}
	}

	/// <summary>
	/// A predicate to check whether a string is a non-empty string starting with the second prefix (case-insensitive).
	/// </summary>
	public static Func<string, bool> PrefixTwoPredicate
	{
		get
		{
			return prefixTwoPredicate;
		}
		private set
		{
			prefixTwoPredicate = value;
		}
	}

	private static void Initialize()
	{
		NonEmptyPredicate = new Func<string, bool>(IsNonEmpty);
		// The non-empty check runs first, so StartsWithPrefixOne never receives a null string and
		// cannot throw on it.
		PrefixOnePredicate = DelegateExtensions.AndAlsoPredicate<string>(NonEmptyPredicate, new Func<string, bool>(StartsWithPrefixOne));
		// Same ordering as above: a null or empty string is rejected before the prefix comparison
		// runs.
		PrefixTwoPredicate = DelegateExtensions.AndAlsoPredicate<string>(NonEmptyPredicate, new Func<string, bool>(StartsWithPrefixTwo));
	}

	private static bool StartsWithPrefixTwo(string value)
	{
		// OrdinalIgnoreCase compares without regard to culture, so the result does not change with
		// the thread's culture.
		return value.StartsWith(StringLookup.GetString(97271), StringComparison.OrdinalIgnoreCase);
	}

	private static bool StartsWithPrefixOne(string value)
	{
		return value.StartsWith(StringLookup.GetString(97275), StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsNonEmpty(string value)
	{
		// Both null and empty count as empty.
		return !string.IsNullOrEmpty(value);
	}
}
