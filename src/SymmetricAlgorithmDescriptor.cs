/*
 * Describes one pairing of a symmetric algorithm and chain mode and builds transforms for it. A
 * static registry, filled only when CNG is available, maps the algorithm's full name joined with a
 * mode string to a shared descriptor. There is one entry each for CBC, ECB and a third mode whose
 * name comes from StringLookup, and the lookup methods return that instance or null. Each
 * descriptor opens native handles while it is constructed to learn its legal key sizes and block
 * length. CreateTransform passes the descriptor to the factory delegate it was registered with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

[SecuritySafeCritical]
internal class SymmetricAlgorithmDescriptor {

	public const string InvalidKeyLengthFormat = "{0} - Invalid key length: {1} bits.";
	private static readonly Dictionary<string, SymmetricAlgorithmDescriptor> descriptors;

	private readonly Func<SymmetricAlgorithmDescriptor, ISymmetricAlgorithm> createFunction;

	private readonly string chainModeName;
	private List<int> keySizeList;
	private CipherMode? mode;
	private KeySizes[] legalKeySizes;
	private int blockLength;
	private KeySizes[] blockSizes;
	private AlgorithmName algorithm;


	/// <summary>
	/// Returns early when CNG is missing and leaves descriptors null; CreateWithProvider checks the
	/// same flag before using it. Registry keys use the CipherMode enum name, which matches
	/// mode.ToString() in CreateByMode, while the stored chain-mode string comes from
	/// DsaBlobUtil.GetModeName. Building each entry already makes native calls through the
	/// constructor.
	/// </summary>
	static SymmetricAlgorithmDescriptor() {
		if (!FeatureFlags2.IsCngAvailable)
			return;

		var providers = new Dictionary<string, SymmetricAlgorithmDescriptor>();
		providers.Add(GetProviderKey(AlgorithmName.BaseTwelve, CipherMode.CBC.ToString()), new SymmetricAlgorithmDescriptor(AlgorithmName.BaseTwelve, CipherMode.CBC, delegate (SymmetricAlgorithmDescriptor cp) { return new CbcBcryptAlgorithm(cp); }));
		providers.Add(GetProviderKey(AlgorithmName.BaseTwelve, CipherMode.ECB.ToString()), new SymmetricAlgorithmDescriptor(AlgorithmName.BaseTwelve, CipherMode.ECB, delegate (SymmetricAlgorithmDescriptor cp) { return new EcbBcryptAlgorithm(cp); }));
		providers.Add(GetProviderKey(AlgorithmName.BaseTwelve, StringLookup.GetString(88317)), new SymmetricAlgorithmDescriptor(AlgorithmName.BaseTwelve, StringLookup.GetString(88317), delegate (SymmetricAlgorithmDescriptor cp) { return new GcmBcryptAlgorithm(cp); }));
		descriptors = providers;
	}

	/// <summary>
	/// The chained constructor first sets Mode to null, and this body then overwrites it with the
	/// enum value, so only descriptors built from a mode string keep a null Mode.
	/// </summary>
	internal SymmetricAlgorithmDescriptor(AlgorithmName algorithm, CipherMode chainMode, Func<SymmetricAlgorithmDescriptor, ISymmetricAlgorithm> createFunction)
		: this(algorithm, DsaBlobUtil.GetModeName(chainMode), createFunction) {
		this.Mode = chainMode;
	}


	/// <summary>
	/// Algorithm and chainModeName must be set before the two initializers run, because both open a
	/// native handle from them.
	/// </summary>
	internal SymmetricAlgorithmDescriptor(AlgorithmName algorithm, string chainMode, Func<SymmetricAlgorithmDescriptor, ISymmetricAlgorithm> createFunction) {
		if (algorithm == null) throw new ArgumentNullException(StringLookup.GetString(88104));
		if (String.IsNullOrEmpty(chainMode)) throw new ArgumentException(StringLookup.GetString(57559));
		if (createFunction == null) throw new ArgumentNullException(StringLookup.GetString(75437));

		this.createFunction = createFunction;
		this.chainModeName = chainMode;
		this.Algorithm = algorithm;

		this.Mode = null;
		this.InitializeLegalKeySizes();
		this.InitializeBlockLength();
	}

	public CipherMode? Mode { get { return mode; } private set { mode = value; } }


	public KeySizes[] LegalKeySizes { get { return legalKeySizes; } private set { legalKeySizes = value; } }


	public int BlockLength { get { return blockLength; } private set { blockLength = value; } }


	public KeySizes[] BlockSizes { get { return blockSizes; } private set { blockSizes = value; } }


	internal AlgorithmName Algorithm { get { return algorithm; } private set { algorithm = value; } }


	public static SymmetricAlgorithmDescriptor CreateByMode(string algorithm, CipherMode mode) {
		return CreateWithProvider(new AlgorithmName(algorithm), mode.ToString());
	}


	public static SymmetricAlgorithmDescriptor CreateByModeName(string algorithm, string chainMode) {
		return CreateWithProvider(new AlgorithmName(algorithm), chainMode);
	}


	public virtual ISymmetricAlgorithm CreateTransform() {
		return this.createFunction(this);
	}


	public byte[] GenerateKey(int length) {
		if (length <= 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(75429));
		return this.GenerateRandomBytes(length);
	}


	public byte[] GenerateBlockSizedIV() {
		return this.GenerateRandomBytes(this.BlockLength);
	}


	public void ValidateKeySize(int length) {
		if (!this.IsValidKeySize(length))
			throw new CryptographicException(StringUtilities.Format(InvalidKeyLengthFormat, new object[] { this.Algorithm.FullName, length }));
	}


	/// <summary>
	/// Relies on keySizeList having been sorted in InitializeLegalKeySizes. BinarySearch returns a
	/// negative complement when the size is absent, so with sizes 128, 192 and 256, 192 is valid
	/// and 100 is not.
	/// </summary>
	public bool IsValidKeySize(int length) {
		int i = this.keySizeList.BinarySearch(length);
		return i > -1;
	}


	/// <summary>
	/// Returns the smallest size after sorting; the List indexer throws ArgumentOutOfRangeException
	/// if the native query listed no sizes.
	/// </summary>
	public int GetMinKeySize() {
		return this.keySizeList[0];
	}


	public byte[] GenerateIV(int length) {
		return this.GenerateRandomBytes(length);
	}


	public byte[] GenerateRandomBytes(int length) {
		return FeatureFlags2.GetRandomBytes(length);
	}


	internal static SymmetricAlgorithmDescriptor CreateWithProviderMode(AlgorithmName algorithm, CipherMode mode) {
		return CreateWithProvider(algorithm, mode.ToString());
	}


	/// <summary>
	/// An unknown pairing of algorithm and mode gives null rather than an exception, and repeated
	/// calls return the same registered instance.
	/// </summary>
	internal static SymmetricAlgorithmDescriptor CreateWithProvider(AlgorithmName algorithm, string chainMode) {
		if (algorithm == null)
			throw new ArgumentNullException(StringLookup.GetString(88104));
		if (!FeatureFlags2.IsCngAvailable)
			return null;

		var providerId = GetProviderKey(algorithm, chainMode);
		SymmetricAlgorithmDescriptor value;
		descriptors.TryGetValue(providerId, out value);
		return value;
	}


	/// <summary>
	/// The chain-mode name is sent as UTF-16 bytes, and the byte count, not the character count, is
	/// passed as the length. The caller owns the returned handle.
	/// </summary>
	internal BcryptAlgorithmHandle OpenNativeHandle() {
		var provider = new BcryptAlgorithmHandle(this.Algorithm);
		var chainMode = System.Text.Encoding.Unicode.GetBytes(this.chainModeName);
		uint status = DsaStructures.SetProperty(provider, StringLookup.GetString(75634), chainMode, chainMode.Length, 0);

		DsaStructures.ThrowOnError(status);
		return provider;
	}


	private static string GetProviderKey(AlgorithmName algorithm, string chainMode) {
		return algorithm.FullName + chainMode;
	}


	private void InitializeBlockLength() {
		this.BlockLength = DsaBlobUtil.GetIntProperty(StringLookup.GetString(88237), this.OpenNativeHandle());
		// Min and max are equal and the skip is 0, so enumerating this range yields the block
		// length exactly once.
		this.BlockSizes = new[] { new KeySizes(BlockLength, BlockLength, 0) };
	}


	/// <summary>
	/// Overlapping ranges can leave duplicates in the list, and BinarySearch still finds those
	/// values.
	/// </summary>
	private void InitializeLegalKeySizes() {
		var sizes = this.QueryKeySizes();

		this.keySizeList = (this.LegalKeySizes = sizes).EnumerateAllKeySizes().ToList();
		this.keySizeList.Sort();
	}


	private KeySizes[] QueryKeySizes() {
		using (var provider = OpenNativeHandle()) {
			return DsaBlobUtil.GetKeySizes(provider);
		}
	}
}
