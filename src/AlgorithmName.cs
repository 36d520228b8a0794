/*
 * Represents an algorithm identifier made of a required primary name and an optional variant name.
 * When the variant is null or empty it falls back to the primary, and HasVariant then reports
 * false. The constructor computes three strings once: each name with a trailing NUL character, and
 * FullName, which is either the primary alone or both names formatted through a looked-up pattern.
 * Equality, hashing and the == and != operators all compare FullName only. A fixed set of shared
 * static instances is built from looked-up strings when the type is initialized, and two families
 * each pair one primary name with the same list of variants.
 */
using System;

internal class AlgorithmName : global::System.IEquatable<AlgorithmName> {
    /// <summary>
    /// Appended to both names to form the terminated forms, so a primary "X" gives "X\0".
    /// </summary>
    private const char Terminator = '\0';
    private readonly string primaryName;
    private readonly string variantName;
    /// <summary>
    /// The three cached strings are assigned only in the constructor through private setters, so
    /// they never change after construction.
    /// </summary>
    private string fullName;
    private string primaryTerminated;
    private string variantTerminated;

    /// <summary>
    /// These run in declaration order during type initialization and go through the full
    /// constructor, so an empty primary string from the lookup would throw at that point.
    /// </summary>
    private static readonly AlgorithmName baseOne = new AlgorithmName(StringLookup.GetString(83047));
    private static readonly AlgorithmName baseTwo = new AlgorithmName(StringLookup.GetString(82953));
    private static readonly AlgorithmName baseThree = new AlgorithmName(StringLookup.GetString(82987));
    private static readonly AlgorithmName baseFour = new AlgorithmName(StringLookup.GetString(97190));
    private static readonly AlgorithmName baseFive = new AlgorithmName(StringLookup.GetString(83025));
    private static readonly AlgorithmName baseSix = new AlgorithmName(StringLookup.GetString(83068));

    private static readonly AlgorithmName baseSeven = new AlgorithmName(StringLookup.GetString(83720));
    private static readonly AlgorithmName baseEight = new AlgorithmName(StringLookup.GetString(83746));

    private static readonly AlgorithmName baseNine = new AlgorithmName(StringLookup.GetString(83964));

    /// <summary>
    /// Family A entries share one primary string and family B entries share another; members with
    /// the same ordinal in both families use the same variant string, for example both First
    /// entries use the same variant.
    /// </summary>
    private static readonly AlgorithmName familyAFirst = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88362));
    private static readonly AlgorithmName familyASecond = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88538));
    private static readonly AlgorithmName familyAThird = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88522));
    private static readonly AlgorithmName familyBFirst = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88362));
    private static readonly AlgorithmName familyBSecond = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88538));
    private static readonly AlgorithmName familyBThird = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88522));
    private static readonly AlgorithmName familyBFourth = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88570));
    private static readonly AlgorithmName familyAFourth = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88570));
    private static readonly AlgorithmName familyBFifth = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88560));
    private static readonly AlgorithmName familyAFifth = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88560));
    private static readonly AlgorithmName familyBSixth = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88550));
    private static readonly AlgorithmName familyASixth = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88550));
    private static readonly AlgorithmName familyBSeventh = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(88476));
    private static readonly AlgorithmName familyASeventh = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(88476));
    private static readonly AlgorithmName familyAEighth = new AlgorithmName(StringLookup.GetString(84311), StringLookup.GetString(6657));
    private static readonly AlgorithmName familyBEighth = new AlgorithmName(StringLookup.GetString(81977), StringLookup.GetString(6657));

    private static readonly AlgorithmName baseTen = new AlgorithmName(StringLookup.GetString(27706));

    private static readonly AlgorithmName baseEleven = new AlgorithmName(StringLookup.GetString(81981));

    private static readonly AlgorithmName baseTwelve = new AlgorithmName(StringLookup.GetString(82011));

    public AlgorithmName(string primary, string variant) {
        if (string.IsNullOrEmpty(primary))
            { throw new ArgumentException(StringLookup.GetString(8559)); }
        primaryName = primary;
        // Names must be assigned before ComposeFullName runs, because HasVariant reads both
        // VariantName and PrimaryName and would fail on a null variant.
        PrimaryTerminated = primaryName + Terminator;
        // Because of this fallback, ("X", "") and ("X", "X") produce equal objects with FullName
        // "X".
        variantName = string.IsNullOrEmpty(variant) ? primary : variant;
        VariantTerminated = variantName + Terminator;
        FullName = ComposeFullName();
    }

    /// <summary>
    /// Passes an empty variant, so the variant becomes the primary and HasVariant is false.
    /// </summary>
    public AlgorithmName(string primary) : this(primary, String.Empty) { }

    public string FullName {
        get { return fullName; }
        private set { fullName = value; }
    }

    public string PrimaryTerminated {
        get { return primaryTerminated; }
        private set { primaryTerminated = value; }
    }

    public string VariantTerminated {
        get { return variantTerminated; }
        private set { variantTerminated = value; }
    }

    public string PrimaryName {
        get { return primaryName; }
    }

    public string VariantName {
        get { return variantName; }
    }

    public static AlgorithmName BaseOne {
        get { return baseOne; }
    }

    public static AlgorithmName BaseTwo {
        get { return baseTwo; }
    }

    public static AlgorithmName BaseThree {
        get { return baseThree; }
    }

    public static AlgorithmName BaseFour {
        get { return baseFour; }
    }

    public static AlgorithmName BaseFive {
        get { return baseFive; }
    }

    public static AlgorithmName BaseSix {
        get { return baseSix; }
    }

    public static AlgorithmName BaseSeven {
        get { return baseSeven; }
    }

    public static AlgorithmName BaseEight {
        get { return baseEight; }
    }

    public static AlgorithmName BaseNine {
        get { return baseNine; }
    }

    public static AlgorithmName FamilyAFirst {
        get { return familyAFirst; }
    }

    public static AlgorithmName FamilyASecond {
        get { return familyASecond; }
    }

    public static AlgorithmName FamilyAThird {
        get { return familyAThird; }
    }

    public static AlgorithmName FamilyBFirst {
        get { return familyBFirst; }
    }

    public static AlgorithmName FamilyBSecond {
        get { return familyBSecond; }
    }

    public static AlgorithmName FamilyBThird {
        get { return familyBThird; }
    }

    public static AlgorithmName FamilyBFourth {
        get { return familyBFourth; }
    }

    public static AlgorithmName FamilyAFourth {
        get { return familyAFourth; }
    }

    public static AlgorithmName FamilyBFifth {
        get { return familyBFifth; }
    }

    public static AlgorithmName FamilyAFifth {
        get { return familyAFifth; }
    }

    public static AlgorithmName FamilyBSixth {
        get { return familyBSixth; }
    }

    public static AlgorithmName FamilyASixth {
        get { return familyASixth; }
    }

    public static AlgorithmName FamilyBSeventh {
        get { return familyBSeventh; }
    }

    public static AlgorithmName FamilyASeventh {
        get { return familyASeventh; }
    }

    public static AlgorithmName BaseTen {
        get { return baseTen; }
    }

    public static AlgorithmName BaseEleven {
        get { return baseEleven; }
    }

    public static AlgorithmName BaseTwelve {
        get { return baseTwelve; }
    }

    public static AlgorithmName FamilyAEighth {
        get { return familyAEighth; }
    }

    public static AlgorithmName FamilyBEighth {
        get { return familyBEighth; }
    }

    public bool Equals(AlgorithmName other) {
        if (ReferenceEquals(null, other)) {
            return false;
        }
        if (ReferenceEquals(this, other)) {
            return true;
        }
        // string.Equals is ordinal and case-sensitive, so names that differ only in letter case
        // are not equal.
        return string.Equals(FullName, other.FullName);
    }

    public bool HasVariant() {
        // This is an ordinal comparison, so a variant passed explicitly equal to the primary also
        // counts as no variant.
        return !VariantName.Equals(PrimaryName);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
            return false;
        }
        if (ReferenceEquals(this, obj)) {
            return true;
        }
        // An exact type match is required, so an instance of a derived class never equals a base
        // instance through this overload.
        if (obj.GetType() != this.GetType()) {
            return false;
        }
        return Equals((AlgorithmName) obj);
    }

    public override int GetHashCode() {
        // The hash is taken from the same string that Equals compares, so equal instances hash
        // alike in dictionaries and sets.
        return FullName != null ? FullName.GetHashCode() : 0;
    }

    public static bool operator ==(AlgorithmName left, AlgorithmName right) {
        // This calls the static object.Equals: two nulls give true, one null gives false, and
        // otherwise the Equals(object) override decides.
        return Equals(left, right);
    }

    public static bool operator !=(AlgorithmName left, AlgorithmName right) {
        return !Equals(left, right);
    }

    private string ComposeFullName() {
        // With a variant, both names are combined through the looked-up format pattern; without
        // one, FullName is the primary name unchanged.
        return HasVariant() ? StringUtilities.Format(StringLookup.GetString(19828), PrimaryName, VariantName) : PrimaryName;
    }
}
