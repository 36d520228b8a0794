using System;
using System.Collections.Generic;

/// <summary>
/// Represents key size.
/// IMMUTABLE
/// </summary>
internal class KeySize : IComparable<KeySize>, IComparable
{
	const int Value255 = 255;
	const int Value256 = 256;
	const int Value384 = 384;
	const int Value512 = 512;
	const int Value521 = 521;
	const int Value1024 = 1024;
	const int Value2048 = 2048;
	const int Value4096 = 4096;
	const int Value8192 = 8192;
	const int Value16384 = 16384;
	static readonly KeySize size255 = new KeySize(Value255);
	static readonly KeySize size256 = new KeySize(Value256);
	static readonly KeySize size384 = new KeySize(Value384);
	static readonly KeySize size512 = new KeySize(Value512);
	static readonly KeySize size521 = new KeySize(Value521);
	static readonly KeySize size1024 = new KeySize(Value1024);
	static readonly KeySize size2048 = new KeySize(Value2048);
	static readonly KeySize size4096 = new KeySize(Value4096);
	static readonly KeySize size8192 = new KeySize(Value8192);
	static readonly KeySize size16384 = new KeySize(Value16384);
	const string TypeMismatchMessage = "Object must be of type BCryptAsymmetricAlgorithmKeySize";

	static NameResolver<KeySize> resolver; // PROPERTY STORAGE

	int bits; // PROPERTY STORAGE
	int bytes; // PROPERTY STORAGE

	static KeySize()
	{
		InitializeResolver();
	}

	/// <summary>
	/// Bytes rounds up to whole bytes, for example 521 bits gives 66 bytes and 1024 gives 128; zero
	/// is allowed and gives zero bytes.
	/// </summary>
	public KeySize(int keySize)
	{
		if (keySize < 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(74755));

		Bits = keySize;
		Bytes = (keySize + 8 - 1) / 8;
	}

	public int Bits // PROPERTY
	{
		get { return bits; }
		private set { bits = value; }
	}

	public int Bytes // PROPERTY
	{
		get { return bytes; }
		private set { bytes = value; }
	}

	public static KeySize Size256 // PROPERTY
	{
		get { return size256; }
	}

	public static KeySize Size384 // PROPERTY
	{
		get { return size384; }
	}

	public static KeySize Size512 // PROPERTY
	{
		get { return size512; }
	}

	public static KeySize Size521 // PROPERTY
	{
		get { return size521; }
	}

	public static KeySize Size1024 // PROPERTY
	{
		get { return size1024; }
	}

	public static KeySize Size2048 // PROPERTY
	{
		get { return size2048; }
	}

	public static KeySize Size4096 // PROPERTY
	{
		get { return size4096; }
	}

	public static KeySize Size8192 // PROPERTY
	{
		get { return size8192; }
	}

	public static KeySize Size16384 // PROPERTY
	{
		get { return size16384; }
	}

	public static KeySize Size255 // PROPERTY
	{
		get { return size255; }
	}

	/// <summary>
	/// Picks the parser by the name's prefix, strips that prefix and reads the rest as a number;
	/// returns null when the number is missing, zero or not allowed.
	/// </summary>
	public static KeySize Parse(string algorithm)
	{
		var func = resolver.Resolve(algorithm);
		return func(algorithm);
	}

	/// <summary>
	/// Compares this instance to a second key size to determine their relative order.
	/// </summary>
	/// <param name="other">To.</param>
	/// <returns>A 32-bit signed integer that reveals the relative order of the two key sizes.</returns>
	public int CompareTo(KeySize other)
	{
		// Any instance sorts after null; otherwise order is by bit count only, so two instances
		// with equal bits compare as equal.
		if (ReferenceEquals(this, other))
			return 0;

		if (ReferenceEquals(null, other))
			return 1;

		return Bits.CompareTo(other.Bits);
	}

	public int CompareTo(object obj)
	{
		if (ReferenceEquals(null, obj))
			return 1;

		if (ReferenceEquals(this, obj))
			return 0;

		if (!(obj is KeySize))
			throw new ArgumentException(StringLookup.GetString(74808));

		return CompareTo((KeySize)obj);
	}

	/// <summary>
	/// Returns true if left is smaller than right.
	/// </summary>
	/// <param name="left">Key size to compare.</param>
	/// <param name="right">Key size to compare against.</param>
	/// <returns>True if left is smaller than right.</returns>
	public static bool operator <(KeySize left, KeySize right)
	{
		// Comparer.Default copes with null on either side, so the operators never throw on null
		// and treat null as the smallest.
		return Comparer<KeySize>.Default.Compare(left, right) < 0;
	}

	/// <summary>
	/// Returns true if left is larger than right.
	/// </summary>
	/// <param name="left">Key size to compare.</param>
	/// <param name="right">Key size to compare against.</param>
	/// <returns>True if left is larger than right.</returns>
	public static bool operator >(KeySize left, KeySize right)
	{
		return Comparer<KeySize>.Default.Compare(left, right) > 0;
	}

	/// <summary>
	/// Returns true if left is smaller or equals to right.
	/// </summary>
	/// <param name="left">Key size to compare.</param>
	/// <param name="right">Key size to compare against.</param>
	/// <returns>True if left is smaller or equals to right.</returns>
	public static bool operator <=(KeySize left, KeySize right)
	{
		return Comparer<KeySize>.Default.Compare(left, right) <= 0;
	}

	/// <summary>
	/// Returns true if left is larger or equals to right.
	/// </summary>
	/// <param name="left">Key size to compare.</param>
	/// <param name="right">Key size to compare against.</param>
	/// <returns>True if left is larger or equals to right.</returns>
	public static bool operator >=(KeySize left, KeySize right)
	{
		return Comparer<KeySize>.Default.Compare(left, right) >= 0;
	}

	public override string ToString()
	{
		return string.Format("MinimumSize={0}, StepSize={1}", Bits, Bytes);
	}

	#region Name Handlers

	static void InitializeResolver()
	{
		// Binds the parse, prefix-skip and validation steps into one-argument factories, one per
		// prefix rule.
		Func<Func<string, Tuple<bool, int?>>, Func<string, string>, Func<int, bool>, string, KeySize> create = CreateSize;
		var createFromNumber = DelegateExtensions.BindFirstOfFive(create, new Func<string, Tuple<bool, int?>>(TryParseSize));
		var exactFactory = DelegateExtensions.BindFirstOfThree(DelegateExtensions.BindFirstOfFour(createFromNumber, new Func<string, string>(SkipFirstPrefix)), new Func<int, bool>(IsValidFirstSize));
		var prefixFactory = DelegateExtensions.BindFirstOfThree(DelegateExtensions.BindFirstOfFour(createFromNumber, new Func<string, string>(SkipSecondPrefix)), new Func<int, bool>(IsValidSecondSize));

		resolver = ResolverFactory.CreateResolver<KeySize>(new Func<string, Func<string, KeySize>>[]
		{
			name => StringPredicates.PrefixOnePredicate(name) ? exactFactory : null,
			name => StringPredicates.PrefixTwoPredicate(name) ? prefixFactory : null
		});
	}

	static KeySize CreateSize(Func<string, Tuple<bool, int?>> convertMethod, Func<string, string> skipPrefixMethod, Func<int, bool> validationMethod, string name)
	{
		var subname = skipPrefixMethod(name);
		var result = convertMethod(subname);
		if (!result.Item1)
			return null;

		// A parsed zero is returned as null, so Value throws here; the parse failure case has
		// already returned.
		var size = result.Item2.Value; //throws nicely
		if (validationMethod(size))
			return new KeySize(size);

		return null;
	}

	static string SkipFirstPrefix(string name)
	{
		return SkipPrefix(name, StringLookup.GetString(97275));
	}

	static string SkipSecondPrefix(string name)
	{
		return SkipPrefix(name, StringLookup.GetString(97271));
	}

	/// <summary>
	/// Assumes the name starts with the prefix; the resolver predicates choose this path only for
	/// matching names.
	/// </summary>
	static string SkipPrefix(string name, string prefix)
	{
		// skip prefix
		return name.Substring(prefix.Length);
	}

	static Tuple<bool, int?> TryParseSize(string name)
	{
		int num;
		var retval = CoreUtilities.TryParseInt(name, out num);
		// Zero maps to null, so a zero size is never treated as parsed successfully.
		return Tuple.Create(retval, num != 0 ? (int?)num : null);
	}

	/// <summary>
	/// Accepts 512 to 1024 in steps of 64, for example 576 but not 1088 or 600.
	/// </summary>
	static bool IsValidSecondSize(int num)
	{
		if (IsInRange(num, 512, 1024))
			return IsMultipleOf64(num);

		return false;
	}

	/// <summary>
	/// Accepts 512 to 16384 in steps of 64, for example 2048 but not 2000.
	/// </summary>
	static bool IsValidFirstSize(int num)
	{
		return IsInRange(num, 512, 16384) && IsMultipleOf64(num);
	}

	static bool IsInRange(int num, int from, int to)
	{
		return num >= from && num <= to;
	}

	static bool IsMultipleOf64(int num)
	{
		return num % 64 == 0;
	}

	#endregion Name Handlers
}
