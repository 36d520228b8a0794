/*
 * Builds, when the type loads, a registry of named public-key algorithm descriptors held in
 * concurrent collections, each pairing a KeySpec and KeyAlgorithm2 with a delegate that makes its
 * AsymmetricKeyBase object. GetByName looks in the fixed name table and falls back to pattern
 * resolvers that derive parameters from the name, build an RSA or DSA descriptor, insert it and
 * add it to category lists. Three category lists and a two-way counterpart map are filled from the
 * table, and instances answer membership questions against those lists. Setup order matters: the
 * resolvers must exist before the registry, and the name table before the lists and map, because
 * every later step goes through GetByName.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rebex.Security.Cryptography;

/// <summary>
/// Registry of public-key algorithms keyed by name, with category lists and a two-way counterpart
/// map. All static state is built in the static constructor, so when FeatureFlags2.IsCngAvailable is
/// false every static field stays null and the lookups return null instead.
/// </summary>
internal class PublicKeyAlgorithm
{
	/// <summary>
	/// The name table every lookup consults first; RegisterAlgorithms builds it whole, and
	/// afterwards only GetOrAdd in GetOrCreate extends it.
	/// </summary>
	private static ConcurrentDictionary<string, PublicKeyAlgorithm> algorithmsByName;
	/// <summary>
	/// Holds both directions of each pair, so a descriptor and its counterpart each map to the
	/// other.
	/// </summary>
	private static ConcurrentDictionary<PublicKeyAlgorithm, PublicKeyAlgorithm> counterparts;
	/// <summary>
	/// Created empty by InitializeRegistry; each list is added on first use by the PrimaryList,
	/// SecondaryList or TertiaryList getter.
	/// </summary>
	private static ConcurrentDictionary<PublicKeyAlgorithm.AlgorithmCategory, SynchronizedList<PublicKeyAlgorithm>> listsByCategory;
	/// <summary>
	/// FindRegistered composed with ResolveByPattern as its fallback, then wrapped by
	/// MemoizeConcurrent; GetByName calls only this.
	/// </summary>
	private static Func<string, PublicKeyAlgorithm> lookup;
	/// <summary>
	/// Chooses per name between the RSA-building and DSA-building resolvers set up in
	/// InitializeResolvers.
	/// </summary>
	private static NameResolver<PublicKeyAlgorithm> nameResolver;

	private readonly Func<PublicKeyAlgorithm, AsymmetricKeyBase> createInstance;
	private readonly Func<bool> isCategoryThree;
	private readonly Func<bool> isCategoryOne;
	private readonly Func<bool> isCategoryTwo;
	/// <summary>
	/// Per-descriptor platform predicate; AlwaysTrue unless the constructor was given one.
	/// </summary>
	private readonly Func<bool> isEnabled;
	private KeySpec descriptor;
	private KeyAlgorithm2 keyParameters;

	static PublicKeyAlgorithm()
	{
		if (!FeatureFlags2.IsCngAvailable)
			return;
		// Resolvers go first because InitializeRegistry already calls GetByName, whose fallback
		// dereferences nameResolver.
		InitializeResolvers();
		InitializeRegistry();
	}

	public PublicKeyAlgorithm(
				KeySpec algId,
				KeyAlgorithm2 parameters,
				Func<PublicKeyAlgorithm, AsymmetricKeyBase> createHandler,
				Func<bool> supportsPlatform = null)
	{
		if (algId == null)
			throw new ArgumentNullException(StringLookup.GetString(88926));
		if (parameters == null)
			throw new ArgumentNullException(StringLookup.GetString(88914));
		if ((object)createHandler == null)
			throw new ArgumentNullException(StringLookup.GetString(82406));
		// Descriptor and KeyParameters have private setters, so these values stay fixed after
		// construction.
		Descriptor = algId;
		KeyParameters = parameters;
		createInstance = createHandler;

		// Each category check is a bound instance method wrapped with MemoizeOnce; the getters
		// call only the wrapped delegate.
		isCategoryOne = new Func<bool>(IsInPrimaryList);
		isCategoryOne = DelegateExtensions.MemoizeOnce<bool>(isCategoryOne);

		isCategoryThree = new Func<bool>(IsInTertiaryList);
		isCategoryThree = DelegateExtensions.MemoizeOnce<bool>(isCategoryThree);

		isCategoryTwo = new Func<bool>(IsInSecondaryList);
		isCategoryTwo = DelegateExtensions.MemoizeOnce<bool>(isCategoryTwo);

		// A null supportsPlatform means the descriptor needs no check beyond the CNG flag tested
		// in IsEnabled.
		isEnabled = supportsPlatform ?? new Func<bool>(AlwaysTrue);
	}

	/// <summary>
	/// IsCategoryOne reports PrimaryList membership, IsCategoryTwo SecondaryList membership and
	/// IsCategoryThree TertiaryList membership.
	/// </summary>
	public bool IsCategoryOne
	{
		get { return isCategoryOne(); }
	}

	public bool IsCategoryThree
	{
		get { return isCategoryThree(); }
	}

	public bool IsCategoryTwo
	{
		get { return isCategoryTwo(); }
	}

	public bool IsEnabled
	{
		// The CNG flag is tested first on every read, and && short-circuits, so the per-descriptor
		// predicate never runs when CNG is unavailable.
		get { return FeatureFlags2.IsCngAvailable && isEnabled(); }
	}

	public KeySpec Descriptor
	{
		get { return descriptor; }
		private set { descriptor = value; }
	}

	public KeyAlgorithm2 KeyParameters
	{
		get { return keyParameters; }
		private set { keyParameters = value; }
	}

	public AlgorithmName Family
	{
		// Family and AlgorithmId are both read through Descriptor, which the constructor
		// guarantees is non-null.
		get { return Descriptor.AlgorithmName; }
	}

	public AsymmetricKeyAlgorithmId AlgorithmId
	{
		get { return Descriptor.KeyAlgorithm; }
	}

	private static SynchronizedList<PublicKeyAlgorithm> TertiaryList
	{
		get
		{
			// GetOrAdd may run the factory more than once under contention but stores one list, so
			// all callers share the stored instance.
			return listsByCategory.GetOrAdd(
				AlgorithmCategory.Tertiary,
				new Func<AlgorithmCategory, SynchronizedList<PublicKeyAlgorithm>>(CreateTertiaryList));
		}
	}

	private static SynchronizedList<PublicKeyAlgorithm> PrimaryList
	{
		get
		{
			return listsByCategory.GetOrAdd(
				AlgorithmCategory.Primary,
				new Func<AlgorithmCategory, SynchronizedList<PublicKeyAlgorithm>>(CreatePrimaryList));
		}
	}

	private static SynchronizedList<PublicKeyAlgorithm> SecondaryList
	{
		get
		{
			return listsByCategory.GetOrAdd(
				AlgorithmCategory.Secondary,
				new Func<AlgorithmCategory, SynchronizedList<PublicKeyAlgorithm>>(CreateSecondaryList));
		}
	}

	public static PublicKeyAlgorithm GetByName(
		string algName)
	{
		// The null check runs before the CNG test, so a null name throws even when the registry
		// was never built.
		if (algName == null)
			throw new ArgumentNullException(StringLookup.GetString(88926));
		if (!FeatureFlags2.IsCngAvailable)
			return null;
		// On a miss in the name table the pattern resolvers may create, store and list a new
		// descriptor before returning it.
		return lookup(algName);
	}

	public static PublicKeyAlgorithm GetByKeyInfo(
		KeyDescriptor info)
	{
		if (info == null)
			throw new ArgumentNullException(StringLookup.GetString(88906));
		// An empty descriptor (no label and no positive size) is refused.
		if (info.IsEmpty())
			throw new ArgumentException(StringLookup.GetString(88906));
		if (!FeatureFlags2.IsCngAvailable)
			return null;
		// The derived name goes through GetByName, so it gets the same table lookup and pattern
		// fallback.
		return GetByName(BuildName(info));
	}

	public virtual PublicKeyAlgorithm GetCounterpart()
	{
		// Returns null for a descriptor with no counterpart; the null check in LookupCounterpart
		// cannot trigger when called with this.
		return LookupCounterpart(this);
	}

	public virtual AsymmetricKeyBase CreateInstance()
	{
		// Passes this descriptor to the delegate given to the constructor; for example,
		// EcdhFactory yields an RsaPublicKeyAlgorithm built from it.
		return createInstance(this);
	}

	public static void InitializeRegistry()
	{
		// The list map must exist first, because a name missing from the table but accepted by a
		// resolver adds its result to PrimaryList or SecondaryList during any later step.
		listsByCategory = new ConcurrentDictionary<AlgorithmCategory, SynchronizedList<PublicKeyAlgorithm>>();

		lookup = CreateLookup();
		lookup = DelegateExtensions.MemoizeConcurrent<PublicKeyAlgorithm, string>(lookup);

		// The name table must exist before the next four calls, since each fetches its members
		// through GetByName and FindRegistered reads algorithmsByName.
		RegisterAlgorithms();
		InitializeCounterparts();
		RegisterTertiary();
		RegisterPrimary();
		RegisterSecondary();
	}

	public override string ToString()
	{
		return StringUtilities.Format(StringLookup.GetString(88948), new object[] { KeyParameters, Family });
	}

	private static string BuildName(
		KeyDescriptor info)
	{
		// With a label, the parts are concatenated: lower-cased algorithm text, one looked-up
		// string placed between two copies of another, then the label. Without a label, the
		// lower-cased algorithm text and Size go to JoinFormatted. ToLowerInvariant keeps the
		// result independent of culture, so "RSA" always becomes "rsa".
		return info.HasLabel
			?
			StringUtilities.ConcatAll(new string[]
			{
				((object)info.Algorithm).ToString().ToLowerInvariant(),
				StringLookup.GetString(21872),
				StringLookup.GetString(8431),
				StringLookup.GetString(21872),
				info.Label
			})
			:
			StringUtilities.JoinFormatted(new object[]
			{
				((object)info.Algorithm).ToString().ToLowerInvariant(),
				info.Size
			});
	}

	/// <summary>
	/// Builds two resolvers on one GetOrCreate pipeline whose parameter source is fixed to
	/// KeyAlgorithm2.Lookup; the delegate types show each Bind step removing the leading parameter.
	/// The resolvers differ in builder and cacher. The primary one uses CreateRsa and a composition
	/// of AddToPrimary with AddToSecondary, and the secondary one uses CreateDsa and AddToPrimary
	/// alone.
	/// </summary>
	private static void InitializeResolvers()
	{
		Func<Func<string, KeyAlgorithm2>, Func<string, KeyAlgorithm2, PublicKeyAlgorithm>, Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm> func;
		Func<PublicKeyAlgorithm, PublicKeyAlgorithm> func2;
		Func<Func<string, KeyAlgorithm2, PublicKeyAlgorithm>, Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm> func3;
		PublicKeyAlgorithm.NameResolvers resolvers;

		resolvers = new PublicKeyAlgorithm.NameResolvers();
		func = new Func<Func<string, KeyAlgorithm2>, Func<string, KeyAlgorithm2, PublicKeyAlgorithm>, Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm>(GetOrCreate);
		func2 = new Func<PublicKeyAlgorithm, PublicKeyAlgorithm>(AddToPrimary);
		func3 = DelegateExtensions.BindFirstOfFive<Func<string, KeyAlgorithm2>, Func<string, KeyAlgorithm2, PublicKeyAlgorithm>, Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm>(
			func,
			new Func<string, KeyAlgorithm2>(LookupKeyParameters));

		resolvers.primaryResolver = DelegateExtensions.BindFirstOfThree<Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm>(
			DelegateExtensions.BindFirstOfFour<Func<string, KeyAlgorithm2, PublicKeyAlgorithm>, Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm>(
				func3,
				new Func<string, KeyAlgorithm2, PublicKeyAlgorithm>(CreateRsa)),
			DelegateExtensions.ComposeWith<PublicKeyAlgorithm, PublicKeyAlgorithm, PublicKeyAlgorithm>(
				func2,
				new Func<PublicKeyAlgorithm, PublicKeyAlgorithm>(AddToSecondary)));

		resolvers.secondaryResolver = DelegateExtensions.BindFirstOfThree<Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm>(
			DelegateExtensions.BindFirstOfFour<Func<string, KeyAlgorithm2, PublicKeyAlgorithm>, Func<PublicKeyAlgorithm, PublicKeyAlgorithm>, string, PublicKeyAlgorithm>(
				func3,
				new Func<string, KeyAlgorithm2, PublicKeyAlgorithm>(CreateDsa)),
			func2);

		// The selectors are given primary first, then secondary; each returns null for a name its
		// prefix predicate rejects.
		nameResolver = new NameResolver<PublicKeyAlgorithm>(new Func<string, Func<string, PublicKeyAlgorithm>>[2]
		{
			new Func<string, Func<string, PublicKeyAlgorithm>>(resolvers.ResolvePrimary),
			new Func<string, Func<string, PublicKeyAlgorithm>>(resolvers.ResolveSecondary)
		});
	}

	private static Func<string, PublicKeyAlgorithm> CreateLookup()
	{
		// FindRegistered is the first source and ResolveByPattern the only fallback;
		// WithFallbackFunc decides when the fallback is used.
		return DelegateExtensions.WithFallbackFunc<string, PublicKeyAlgorithm>(new Func<string, PublicKeyAlgorithm>(FindRegistered), new Func<string, PublicKeyAlgorithm>[1]
		{
			new Func<string, PublicKeyAlgorithm>(ResolveByPattern)
		});
	}

	private static PublicKeyAlgorithm CreateRsa(
		string name,
		KeyAlgorithm2 parameters)
	{
		// The name argument is not read: every descriptor built here gets the same RSA KeySpec
		// with AlgorithmName.BaseTen and RsaFactory, and only the parameters derived from the name
		// tell them apart.
		return new PublicKeyAlgorithm(
			new KeySpec(
				StringLookup.GetString(97275),
				ErrorCode2.None,
				AlgorithmName.BaseTen,
				AsymmetricKeyAlgorithmId.RSA),
			parameters,
			InstanceFactories.RsaFactory);
	}

	private static PublicKeyAlgorithm CreateDsa(
		string name,
		KeyAlgorithm2 parameters)
	{
		// Like CreateRsa, but for DSA, with BaseEleven and DsaFactory; the name is again unused.
		return new PublicKeyAlgorithm(
			new KeySpec(
				StringLookup.GetString(97271),
				ErrorCode2.None,
				AlgorithmName.BaseEleven,
				AsymmetricKeyAlgorithmId.DSA),
			parameters,
			InstanceFactories.DsaFactory);
	}

	private static KeyAlgorithm2 LookupKeyParameters(
		string name)
	{
		return KeyAlgorithm2.Lookup(name);
	}

	/// <summary>
	/// Returns null when the name yields no parameters, so no descriptor is built. Otherwise a
	/// candidate is built and offered to GetOrAdd. If another thread stored one under that name
	/// first, the stored one is returned and the candidate is dropped uncached, so each name enters
	/// the lists at most once through this path.
	/// </summary>
	private static PublicKeyAlgorithm GetOrCreate(
		Func<string, KeyAlgorithm2> paramsCreator,
		Func<string, KeyAlgorithm2, PublicKeyAlgorithm> algCreator,
		Func<PublicKeyAlgorithm, PublicKeyAlgorithm> algCacher,
		string name)
	{
		PublicKeyAlgorithm alg;
		KeyAlgorithm2 parameters;
		PublicKeyAlgorithm existingAlg;

		parameters = paramsCreator(name);
		if (parameters == null)
			return null;

		alg = algCreator(name, parameters);

		existingAlg = algorithmsByName.GetOrAdd(name, alg);

		// Reference equality, not Equals, tells whether this call's candidate won the insertion.
		if (ReferenceEquals(existingAlg, alg))
			algCacher(alg);

		return existingAlg;
	}

	private static PublicKeyAlgorithm AddToPrimary(
		PublicKeyAlgorithm alg)
	{
		// Returns its argument so it can be chained with ComposeWith in InitializeResolvers.
		PrimaryList.Add(alg);
		return alg;
	}

	private static PublicKeyAlgorithm AddToSecondary(
		PublicKeyAlgorithm alg)
	{
		SecondaryList.Add(alg);
		return alg;
	}

	private static PublicKeyAlgorithm FindRegistered(
		string name)
	{
		PublicKeyAlgorithm alg;

		// TryGetValue leaves alg null on a miss, and that null is what the fallback in
		// CreateLookup receives.
		algorithmsByName.TryGetValue(name, out alg);
		return alg;
	}

	/// <summary>
	/// Adds the six registered RSA sizes, 512 through 16384 bits, using keys of the same
	/// prefix-plus-bits form that RegisterAlgorithms uses.
	/// </summary>
	private static void RegisterSecondary()
	{
		SynchronizedList<PublicKeyAlgorithm> algs;

		algs = SecondaryList;

		algs.AddRange(new PublicKeyAlgorithm[6]
		{
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size512.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size1024.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size2048.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size4096.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size8192.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size16384.Bits))
		});
	}

	private static PublicKeyAlgorithm LookupCounterpart(
		PublicKeyAlgorithm alg)
	{
		if (alg == null)
			throw new ArgumentNullException(StringLookup.GetString(88845));
		PublicKeyAlgorithm result;
		// A miss leaves result null, so unpaired descriptors, such as every RSA and DSA entry,
		// have no counterpart.
		counterparts.TryGetValue(alg, out result);
		return result;
	}

	/// <summary>
	/// Sixteen entries: the eight counterpart-value names, all six RSA sizes and both DSA sizes.
	/// They are fetched through GetByName, so the list holds the very instances in the name table.
	/// PublicKeyAlgorithm does not override Equals, so the Contains behind IsCategoryOne compares
	/// references.
	/// </summary>
	private static void RegisterPrimary()
	{
		SynchronizedList<PublicKeyAlgorithm> algs;

		algs = PrimaryList;

		algs.AddRange(new PublicKeyAlgorithm[16]
		{
			GetByName(StringLookup.GetString(22483)),
			GetByName(StringLookup.GetString(22527)),
			GetByName(StringLookup.GetString(22507)),
			GetByName(StringLookup.GetString(83149)),
			GetByName(StringLookup.GetString(83186)),
			GetByName(StringLookup.GetString(83095)),
			GetByName(StringLookup.GetString(83132)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size512.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size1024.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size2048.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size4096.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size8192.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97275), KeySize.Size16384.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97271), KeySize.Size512.Bits)),
			GetByName(string.Concat(StringLookup.GetString(97271), KeySize.Size1024.Bits)),
			GetByName(StringLookup.GetString(88890))
		});
	}

	/// <summary>
	/// These are the eight names used as keys in InitializeCounterparts, so each tertiary entry has
	/// a counterpart in PrimaryList and the reverse also holds.
	/// </summary>
	private static void RegisterTertiary()
	{
		SynchronizedList<PublicKeyAlgorithm> algs;

		algs = TertiaryList;

		algs.AddRange(new PublicKeyAlgorithm[8]
		{
			GetByName(StringLookup.GetString(20610)),
			GetByName(StringLookup.GetString(20655)),
			GetByName(StringLookup.GetString(20828)),
			GetByName(StringLookup.GetString(83111)),
			GetByName(StringLookup.GetString(83277)),
			GetByName(StringLookup.GetString(83315)),
			GetByName(StringLookup.GetString(83225)),
			GetByName(StringLookup.GetString(97211))
		});
	}

	/// <summary>
	/// Pairs each tertiary name with a primary name, copies the pairs into a ConcurrentDictionary,
	/// then adds every pair reversed, so each side finds the other. The reversed pairs are
	/// collected into a list before any is added, so the map is never changed while being
	/// enumerated. Dictionary.Add and the ICollection.Add behind AddPair both throw on a duplicate
	/// key, and Dictionary.Add throws on a null key. So every name must resolve and no descriptor
	/// may appear twice.
	/// </summary>
	private static void InitializeCounterparts()
	{
		List<KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm>> list;
		Dictionary<PublicKeyAlgorithm, PublicKeyAlgorithm> pairs;
		PublicKeyAlgorithm.ReverseMapHolder holder;

		holder = new PublicKeyAlgorithm.ReverseMapHolder();
		pairs = new Dictionary<PublicKeyAlgorithm, PublicKeyAlgorithm>();
		// For example, the descriptor stored under lookup string 20610 maps to the one under
		// 22483, and after the reverse step the 22483 descriptor maps back to the 20610 one.
		pairs.Add(GetByName(StringLookup.GetString(20610)), GetByName(StringLookup.GetString(22483)));
		pairs.Add(GetByName(StringLookup.GetString(20655)), GetByName(StringLookup.GetString(22527)));
		pairs.Add(GetByName(StringLookup.GetString(20828)), GetByName(StringLookup.GetString(22507)));
		pairs.Add(GetByName(StringLookup.GetString(83111)), GetByName(StringLookup.GetString(83149)));
		pairs.Add(GetByName(StringLookup.GetString(83277)), GetByName(StringLookup.GetString(83186)));
		pairs.Add(GetByName(StringLookup.GetString(83315)), GetByName(StringLookup.GetString(83095)));
		pairs.Add(GetByName(StringLookup.GetString(83225)), GetByName(StringLookup.GetString(83132)));
		pairs.Add(GetByName(StringLookup.GetString(97211)), GetByName(StringLookup.GetString(88890)));
		holder.reverseMap = new ConcurrentDictionary<PublicKeyAlgorithm, PublicKeyAlgorithm>((IEnumerable<KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm>>)pairs);

		list = new List<KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm>>();
		foreach (KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm> item in holder.reverseMap)
			list.Add(new KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm>(item.Value, item.Key));

		list.ForEach(new Action<KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm>>(holder.AddPair));
		counterparts = holder.reverseMap;
	}

	/// <summary>
	/// Builds 24 descriptors into a plain Dictionary, then copies them into algorithmsByName in one
	/// step. Elliptic-curve entries use ForKeyPair with their own KeySpec; ECDH-id entries get
	/// EcdhFactory and ECDsa-id entries EcdsaFactory. RSA sizes use ForPrivateKey and DSA sizes
	/// ForKeySize, each with a fresh KeySpec. Ten entries carry a platform predicate and the rest
	/// fall back to AlwaysTrue. Dictionary.Add throws on a repeated key.
	/// </summary>
	private static void RegisterAlgorithms()
	{
		KeySpec baseOneSpec = new KeySpec(StringLookup.GetString(20610),
			ErrorCode2.Eck,
			AlgorithmName.BaseOne,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec baseTwoSpec = new KeySpec(StringLookup.GetString(20655),
			ErrorCode2.Eck,
			AlgorithmName.BaseTwo,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec baseThreeSpec = new KeySpec(StringLookup.GetString(20828),
			ErrorCode2.Eck,
			AlgorithmName.BaseThree,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec baseFourSpec = new KeySpec(StringLookup.GetString(22483),
			ErrorCode2.Ecs,
			AlgorithmName.BaseFour,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec baseFiveSpec = new KeySpec(StringLookup.GetString(22527),
			ErrorCode2.Ecs,
			AlgorithmName.BaseFive,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec baseSixSpec = new KeySpec(StringLookup.GetString(22507),
			ErrorCode2.Ecs,
			AlgorithmName.BaseSix,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec familyAFirstSpec = new KeySpec(StringLookup.GetString(83111),
			ErrorCode2.EckShort,
			AlgorithmName.FamilyAFirst,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec familyASecondSpec = new KeySpec(StringLookup.GetString(83277),
			ErrorCode2.EckShort,
			AlgorithmName.FamilyASecond,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec familyAThirdSpec = new KeySpec(StringLookup.GetString(83315),
			ErrorCode2.EckShort,
			AlgorithmName.FamilyAThird,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec familyAEighthSpec = new KeySpec(StringLookup.GetString(97211),
			ErrorCode2.EckShort,
			AlgorithmName.FamilyAEighth,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec familyBFirstSpec = new KeySpec(StringLookup.GetString(83149),
			ErrorCode2.Ecd,
			AlgorithmName.FamilyBFirst,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec familyBSecondSpec = new KeySpec(StringLookup.GetString(83186),
			ErrorCode2.Ecd,
			AlgorithmName.FamilyBSecond,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec familyBThirdSpec = new KeySpec(StringLookup.GetString(83095),
			ErrorCode2.Ecd,
			AlgorithmName.FamilyBThird,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec familyAFourthSpec = new KeySpec(StringLookup.GetString(83225),
			ErrorCode2.EckShort,
			AlgorithmName.FamilyAFourth,
			AsymmetricKeyAlgorithmId.ECDH);
		KeySpec familyBFourthSpec = new KeySpec(StringLookup.GetString(83132),
			ErrorCode2.Ecd,
			AlgorithmName.FamilyBFourth,
			AsymmetricKeyAlgorithmId.ECDsa);
		KeySpec familyBEighthSpec = new KeySpec(StringLookup.GetString(88890),
			ErrorCode2.Ecd,
			AlgorithmName.FamilyBEighth,
			AsymmetricKeyAlgorithmId.ECDsa);
		Dictionary<string, PublicKeyAlgorithm> dictionary = new Dictionary<string, PublicKeyAlgorithm>();

		dictionary.Add(StringLookup.GetString(20610),
			new PublicKeyAlgorithm(
				baseOneSpec,
				KeyAlgorithm2.ForKeyPair(
					baseOneSpec,
					KeySize.Size256),
				InstanceFactories.EcdhFactory));

		dictionary.Add(StringLookup.GetString(20655),
			new PublicKeyAlgorithm(
				baseTwoSpec,
				KeyAlgorithm2.ForKeyPair(
					baseTwoSpec,
					KeySize.Size384),
				InstanceFactories.EcdhFactory));

		dictionary.Add(StringLookup.GetString(20828),
			new PublicKeyAlgorithm(
				baseThreeSpec,
				KeyAlgorithm2.ForKeyPair(
					baseThreeSpec,
					KeySize.Size521),
				InstanceFactories.EcdhFactory));

		dictionary.Add(StringLookup.GetString(22483),
			new PublicKeyAlgorithm(
				baseFourSpec,
				KeyAlgorithm2.ForKeyPair(
					baseFourSpec,
					KeySize.Size256),
				InstanceFactories.EcdsaFactory));

		dictionary.Add(StringLookup.GetString(22527),
			new PublicKeyAlgorithm(
				baseFiveSpec,
				KeyAlgorithm2.ForKeyPair(
					baseFiveSpec,
					KeySize.Size384),
				InstanceFactories.EcdsaFactory));

		dictionary.Add(StringLookup.GetString(22507),
			new PublicKeyAlgorithm(
				baseSixSpec,
				KeyAlgorithm2.ForKeyPair(
					baseSixSpec,
					KeySize.Size521),
				InstanceFactories.EcdsaFactory));

		dictionary.Add(StringLookup.GetString(83111),
			new PublicKeyAlgorithm(
				familyAFirstSpec,
				KeyAlgorithm2.ForKeyPair(
					familyAFirstSpec,
					KeySize.Size256),
				InstanceFactories.EcdhFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83277),
			new PublicKeyAlgorithm(
				familyASecondSpec,
				KeyAlgorithm2.ForKeyPair(
					familyASecondSpec,
					KeySize.Size384),
				InstanceFactories.EcdhFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83315),
			new PublicKeyAlgorithm(
				familyAThirdSpec,
				KeyAlgorithm2.ForKeyPair(
					familyAThirdSpec,
					KeySize.Size512),
				InstanceFactories.EcdhFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83149),
			new PublicKeyAlgorithm(
				familyBFirstSpec,
				KeyAlgorithm2.ForKeyPair(
					familyBFirstSpec,
					KeySize.Size256),
				InstanceFactories.EcdsaFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83186),
			new PublicKeyAlgorithm(
				familyBSecondSpec,
				KeyAlgorithm2.ForKeyPair(
					familyBSecondSpec,
					KeySize.Size384),
				InstanceFactories.EcdsaFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83095),
			new PublicKeyAlgorithm(
				familyBThirdSpec,
				KeyAlgorithm2.ForKeyPair(
					familyBThirdSpec,
					KeySize.Size512),
				InstanceFactories.EcdsaFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83225),
			new PublicKeyAlgorithm(
				familyAFourthSpec,
				KeyAlgorithm2.ForKeyPair(
					familyAFourthSpec,
					KeySize.Size256),
				InstanceFactories.EcdhFactory,
				IsPlatformSupported));

		dictionary.Add(StringLookup.GetString(83132),
			new PublicKeyAlgorithm(
				familyBFourthSpec,
				KeyAlgorithm2.ForKeyPair(
					familyBFourthSpec,
					KeySize.Size256),
				InstanceFactories.EcdsaFactory,
				IsPlatformSupported));

		// Each RSA key is the looked-up prefix with the size appended; a Size512 whose Bits is 512
		// gives the prefix followed by "512".
		dictionary.Add(string.Concat(StringLookup.GetString(97275), KeySize.Size512.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(
					StringLookup.GetString(97275),
					ErrorCode2.None,
					AlgorithmName.BaseTen,
					AsymmetricKeyAlgorithmId.RSA),
				KeyAlgorithm2.ForPrivateKey(
					KeySize.Size512),
				InstanceFactories.RsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97275), KeySize.Size1024.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(
					StringLookup.GetString(97275),
					ErrorCode2.None,
					AlgorithmName.BaseTen,
					AsymmetricKeyAlgorithmId.RSA),
				KeyAlgorithm2.ForPrivateKey(
					KeySize.Size1024),
				InstanceFactories.RsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97275), KeySize.Size2048.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(
					StringLookup.GetString(97275),
					ErrorCode2.None,
					AlgorithmName.BaseTen,
					AsymmetricKeyAlgorithmId.RSA),
				KeyAlgorithm2.ForPrivateKey(
					KeySize.Size2048),
				InstanceFactories.RsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97275), KeySize.Size4096.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(
					StringLookup.GetString(97275),
					ErrorCode2.None,
					AlgorithmName.BaseTen,
					AsymmetricKeyAlgorithmId.RSA),
				KeyAlgorithm2.ForPrivateKey(
					KeySize.Size4096),
				InstanceFactories.RsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97275), KeySize.Size8192.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(
					StringLookup.GetString(97275),
					ErrorCode2.None,
					AlgorithmName.BaseTen,
					AsymmetricKeyAlgorithmId.RSA),
				KeyAlgorithm2.ForPrivateKey(
					KeySize.Size8192),
				InstanceFactories.RsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97275), KeySize.Size16384.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(
					StringLookup.GetString(97275),
					ErrorCode2.None,
					AlgorithmName.BaseTen,
					AsymmetricKeyAlgorithmId.RSA),
				KeyAlgorithm2.ForPrivateKey(
					KeySize.Size16384),
				InstanceFactories.RsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97271), KeySize.Size512.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(StringLookup.GetString(97271),
					ErrorCode2.None,
					AlgorithmName.BaseEleven,
					AsymmetricKeyAlgorithmId.DSA),
				KeyAlgorithm2.ForKeySize(
					KeySize.Size512),
				InstanceFactories.DsaFactory));

		dictionary.Add(string.Concat(StringLookup.GetString(97271), KeySize.Size1024.Bits),
			new PublicKeyAlgorithm(
				new KeySpec(StringLookup.GetString(97271),
					ErrorCode2.None,
					AlgorithmName.BaseEleven,
					AsymmetricKeyAlgorithmId.DSA),
				KeyAlgorithm2.ForKeySize(
					KeySize.Size1024),
				InstanceFactories.DsaFactory));

		// The two size-255 entries use IsExtendedPlatformSupported, which returns the same result
		// as IsPlatformSupported.
		dictionary.Add(StringLookup.GetString(88890),
			new PublicKeyAlgorithm(
				familyBEighthSpec,
				KeyAlgorithm2.ForKeyPair(
					familyBEighthSpec,
					KeySize.Size255),
				InstanceFactories.EcdsaFactory,
				IsExtendedPlatformSupported));

		dictionary.Add(StringLookup.GetString(97211),
			new PublicKeyAlgorithm(
				familyAEighthSpec,
				KeyAlgorithm2.ForKeyPair(
					familyAEighthSpec,
					KeySize.Size255),
				InstanceFactories.EcdhFactory,
				IsExtendedPlatformSupported));

		// All entries are added before this copy, so a reader of algorithmsByName sees either the
		// earlier table or the complete new one.
		algorithmsByName = new ConcurrentDictionary<string, PublicKeyAlgorithm>(dictionary);
	}

	private static bool IsPlatformSupported()
	{
		// Short-circuits to false when FeatureFlags2.IsRestricted is set, without calling
		// PlatformChecks.IsSupported.
		return !FeatureFlags2.IsRestricted && PlatformChecks.IsSupported();
	}

	private static bool IsExtendedPlatformSupported()
	{
		return IsPlatformSupported();
	}

	private static bool AlwaysTrue()
	{
		return true;
	}

	private bool IsInPrimaryList()
	{
		// Descriptors added later by the resolver cachers count too, provided they are in the list
		// when this runs.
		return PrimaryList.Contains(this);
	}

	private bool IsInTertiaryList()
	{
		return TertiaryList.Contains(this);
	}

	private bool IsInSecondaryList()
	{
		return SecondaryList.Contains(this);
	}

	private static SynchronizedList<PublicKeyAlgorithm> CreateTertiaryList(
		PublicKeyAlgorithm.AlgorithmCategory type)
	{
		// The category argument is ignored; the list map key alone tells the lists apart.
		return new SynchronizedList<PublicKeyAlgorithm>();
	}

	private static SynchronizedList<PublicKeyAlgorithm> CreatePrimaryList(
		PublicKeyAlgorithm.AlgorithmCategory type)
	{
		return new SynchronizedList<PublicKeyAlgorithm>();
	}

	private static SynchronizedList<PublicKeyAlgorithm> CreateSecondaryList(
		PublicKeyAlgorithm.AlgorithmCategory type)
	{
		return new SynchronizedList<PublicKeyAlgorithm>();
	}

	/// <summary>
	/// Asks nameResolver for a resolver suited to the name and applies it to that same name; a
	/// primary-prefix name therefore runs GetOrCreate with CreateRsa.
	/// </summary>
	private static PublicKeyAlgorithm ResolveByPattern(
		string name)
	{
		Func<string, PublicKeyAlgorithm> func;

		func = nameResolver.Resolve(name);
		return func(name);
	}

	/// <summary>
	/// Holds the two resolver delegates so ResolvePrimary and ResolveSecondary can be handed to
	/// NameResolver as bound methods.
	/// </summary>
	private sealed class NameResolvers
	{
		public Func<string, PublicKeyAlgorithm> primaryResolver;
		public Func<string, PublicKeyAlgorithm> secondaryResolver;

		public Func<string, PublicKeyAlgorithm> ResolvePrimary(string name)
		{
			// A null result means this selector offers no resolver for the name.
			if (!StringPredicates.PrefixOnePredicate(name))
				return null;
			return primaryResolver;
		}

		public Func<string, PublicKeyAlgorithm> ResolveSecondary(string name)
		{
			if (!StringPredicates.PrefixTwoPredicate(name))
				return null;
			return secondaryResolver;
		}
	}

	/// <summary>
	/// Lets AddPair be passed to List.ForEach with the map bound; the ICollection cast picks the
	/// Add that throws ArgumentException on an existing key instead of overwriting.
	/// </summary>
	private sealed class ReverseMapHolder
	{
		public ConcurrentDictionary<PublicKeyAlgorithm, PublicKeyAlgorithm> reverseMap;

		public void AddPair(KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm> pair)
		{
			((ICollection<KeyValuePair<PublicKeyAlgorithm, PublicKeyAlgorithm>>)reverseMap).Add(pair);
		}
	}

	/// <summary>
	/// Keys of listsByCategory; each list getter uses one of Primary, Secondary or Tertiary.
	/// </summary>
	private enum AlgorithmCategory
	{
		Default,
		Primary,
		Secondary,
		Tertiary
	}
}
