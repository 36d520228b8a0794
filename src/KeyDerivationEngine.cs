/*
 * Runs a TLS 1.3 key schedule as a chain of cipher states. CreateInitialState extracts the early
 * secret, DeriveHandshakeState mixes in the key agreement result to build handshake traffic keys,
 * DeriveApplicationState moves the parked side into its primary slot, DeriveTrafficSecrets
 * extracts the master secret to build application traffic keys, DeriveResumptionSecret adds the
 * resumption secret, and NextState rolls both traffic secrets forward. Each step reads the base
 * secret that the previous state left in its KeySet and returns a new state, so the derivation
 * steps run in that order. All Extract, DeriveSecret and ExpandLabel work goes to the injected key
 * schedule. KeyExchangeGroups maps named groups to key algorithm parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rebex.Security.Cryptography;

/// <summary>
/// Derives the key schedule secrets and builds the cipher states for each stage.
/// </summary>
internal class KeyDerivationEngine : KeyProvider3, IDisposable
{
	private const string HmacPrefix = "HMAC";

	private readonly CipherSuiteBase cipherSuite;
	/// <summary>
	/// Performs every Extract, DeriveSecret and ExpandLabel step; this class only chooses the
	/// labels, inputs and lengths.
	/// </summary>
	private readonly IRecordProtector keySchedule;
	/// <summary>
	/// Creates the key exchange object used when DeriveHandshakeState receives a private key.
	/// </summary>
	private readonly INamedGroupProvider keyAgreementFactory;
	private readonly HashResolver hashResolver;
	private bool disposed;

	public KeyDerivationEngine(IRecordProtector keySchedule, INamedGroupProvider keyAgreementFactory, HashResolver hashResolver, CipherSuiteBase cipherSuite)
	{
		if (keySchedule == null)
			throw new ArgumentNullException(StringLookup.GetString(58362));
		if (keyAgreementFactory == null)
			throw new ArgumentNullException(StringLookup.GetString(58354));
		if (hashResolver == null)
			throw new ArgumentNullException(StringLookup.GetString(58259));
		if (cipherSuite == null)
			throw new ArgumentNullException(StringLookup.GetString(58303));
		this.keySchedule = keySchedule;
		this.keyAgreementFactory = keyAgreementFactory;
		this.hashResolver = hashResolver;
		this.cipherSuite = cipherSuite;
	}

	/// <summary>
	/// Starts the schedule at the Early stage. The resulting state has no reader or writer yet,
	/// only the early secret, the client early traffic secret and the binder secret; the server and
	/// resumption secrets stay at their defaults, which KeySet accepts.
	/// </summary>
	public CipherState CreateInitialState(EntryState entryState, InputKeyMaterial inputKeyMaterial, HandshakeWriter writer)
	{
		this.EnsureNotDisposed();
		if (entryState == EntryState.None)
			throw new ArgumentException(StringLookup.GetString(57458));
		if (!inputKeyMaterial.IsValid)
			throw new ArgumentException(StringLookup.GetString(58281));
		if (writer == null)
			throw new ArgumentNullException(StringLookup.GetString(58277));

		using (HashComputer2 hash = this.CreateHash(writer))
		{
			PreBaseSecret salt = PreBaseSecret.Create(writer.HashLength);
			// When no key material is supplied, a zero-filled array of the hash length is used
			// instead; for example, a 32-byte hash gives 32 zero bytes.
			InputKeyMaterial keyMaterial = inputKeyMaterial.KeyMaterial.IsEmpty
				? new InputKeyMaterial((Segment<byte>)new byte[(int)writer.HashLength])
				: inputKeyMaterial;
			BaseSecret earlySecret = new BaseSecret(
				this.keySchedule.Extract(new DecryptionContext(salt, keyMaterial, writer.HashLength, hash)),
				HashDigestExtensions.ToHashDigest(hash));
			// The client early traffic secret is bound to the transcript so far, while the binder
			// secret below uses writer.EmptyHash, so it does not depend on the messages.
			ClientSecret clientSecret = new ClientSecret(
				this.keySchedule.DeriveSecret(new EncryptionContext((Secret)earlySecret, Tls13Constants.ClientEarlyTraffic, writer.TranscriptHash, hash)),
				HashDigestExtensions.ToHashDigest(hash));
			BinderSecret binderSecret = new BinderSecret(
				this.keySchedule.DeriveSecret(new EncryptionContext((Secret)earlySecret, Tls13Constants.ResumptionBinder, writer.EmptyHash, hash)),
				HashBufferCache.ToDigest(hash.Algorithm));
			KeySet keys = new KeySet(earlySecret, clientSecret, default(ServerSecret), binderSecret, default(ResumptionSecret));
			return new ManagedCipherState(entryState, ItemKey.Early, Option<WriteSettings>.Empty, Option<IPayloadHandler>.Empty, keys, hash.Algorithm, default(SignatureScheme)).CreateWrapper();
		}
	}

	/// <summary>
	/// Accepts only an Application stage state. It derives the resumption secret from that stage's
	/// base secret, which DeriveTrafficSecrets set to the master secret, and from the current
	/// transcript hash. It then copies the other secrets and the primary queues into a new
	/// Application state.
	/// </summary>
	public CipherState DeriveResumptionSecret(CipherState state, HandshakeWriter writer)
	{
		this.EnsureNotDisposed();
		ValidateArguments(state, writer);
		if (state.Direction != ItemKey.Application)
			throw new ArgumentException(StringLookup.GetString(60505));
		KeySet keys = state.Resource;

		ResumptionSecret resumptionSecret;
		using (HashComputer2 hash = this.ResolveHash(state.HashAlgorithm))
		{
			resumptionSecret = new ResumptionSecret(
				this.keySchedule.DeriveSecret(new EncryptionContext((Secret)keys.KeyState, Tls13Constants.ResumptionMaster, writer.TranscriptHash, hash)),
				HashDigestExtensions.ToHashDigest(hash));
		}
		KeySet newKeys = new KeySet(keys.KeyState, keys.MacState, keys.ChainState, keys.Transform, resumptionSecret);
		return new ManagedCipherState(state.Context, ItemKey.Application, state.OutputQueue, state.InputQueue, newKeys, state.HashAlgorithm, state.CipherSuite).CreateWrapper();
	}

	/// <summary>
	/// Treats the incoming base secret as the early secret and first derives the 'derived' secret
	/// from it. With a private key, the handshake secret comes from ComputeSharedSecret, and group
	/// must then be non-null because group.Value is read in that branch. Without a key, the secret
	/// is extracted over zero-filled input of the hash length. Client and server handshake traffic
	/// keys are then built in HandshakePending mode.
	/// </summary>
	public CipherState DeriveHandshakeState(CipherState state, HandshakeWriter writer, Option<PrivateKeyHandle> privateKey, ExtensionType2? group, SignatureScheme cipherSuite)
	{
		this.EnsureNotDisposed();
		ValidateArguments(state, writer);

		using (HashComputer2 hash = this.CreateHash(writer))
		{
			KeySet keys = state.Resource;
			PreBaseSecret derivedSecret = this.DeriveFromBase(keys.KeyState, hash, writer);
			BaseSecret handshakeSecret = new BaseSecret(
				(PseudoRandomKey)privateKey.Match<Secret>(
					key => this.ComputeSharedSecret(writer, key, group.Value, derivedSecret),
					() => this.ExtractWithoutKey(writer, derivedSecret, hash)),
				HashDigestExtensions.ToHashDigest(hash));
			// Mode HandshakePending keeps one side's cipher in a secondary slot until DeriveApplicationState
			// promotes it.
			return this.DeriveTrafficKeys(new ExtendedOperationArgs(state, ItemKey.HandshakePending, writer, cipherSuite, handshakeSecret, hash, Tls13Constants.ClientHandshakeTraffic, Tls13Constants.ServerHandshakeTraffic));
		}
	}

	/// <summary>
	/// Accepts only HandshakePending or Handshake states, and a Handshake state is returned as is,
	/// so repeated calls yield the same state. For a client the encryptor comes from the secondary
	/// output slot and the decryptor from the primary input slot; a server does the reverse. The
	/// binder and resumption secrets are dropped. Unlike the other public methods, this one does
	/// not check disposal.
	/// </summary>
	public CipherState DeriveApplicationState(CipherState state)
	{
		if (state == null)
			throw new ArgumentNullException(StringLookup.GetString(60505));
		if (state.Direction != ItemKey.HandshakePending && state.Direction != ItemKey.Handshake)
			throw new ArgumentException(StringLookup.GetString(60505));
		if (state.Direction == ItemKey.Handshake)
			return state;

		bool isClient = state.Context == EntryState.Client;
		KeySet keys = state.Resource;
		return new ManagedCipherState(
			state.Context,
			ItemKey.Handshake,
			isClient ? state.SecondaryOutputQueue : state.OutputQueue,
			isClient ? state.InputQueue : state.SecondaryInputQueue,
			new KeySet(keys.KeyState, keys.MacState, keys.ChainState, default(BinderSecret), default(ResumptionSecret)),
			state.HashAlgorithm,
			state.CipherSuite).CreateWrapper();
	}

	/// <summary>
	/// Derives the 'derived' secret from the incoming base secret (the handshake secret) and
	/// extracts the master secret over zero-filled input of the hash length. It then builds client
	/// and server application traffic keys under mode Application.
	/// </summary>
	public CipherState DeriveTrafficSecrets(CipherState state, HandshakeWriter writer)
	{
		this.EnsureNotDisposed();
		ValidateArguments(state, writer);

		using (HashComputer2 hash = this.ResolveHash(state.HashAlgorithm))
		{
			PreBaseSecret derivedSecret = this.DeriveFromBase(state.Resource.KeyState, hash, writer);
			BaseSecret masterSecret = new BaseSecret(
				this.keySchedule.Extract(new DecryptionContext(derivedSecret, new InputKeyMaterial((Segment<byte>)new byte[(int)writer.HashLength]), writer.HashLength, hash)),
				HashDigestExtensions.ToHashDigest(hash));
			return this.DeriveTrafficKeys(new ExtendedOperationArgs(state, ItemKey.Application, writer, state.CipherSuite, masterSecret, hash, Tls13Constants.ClientApplicationTraffic, Tls13Constants.ServerApplicationTraffic));
		}
	}

	/// <summary>
	/// Replaces each traffic secret with ExpandLabel over the traffic-update label, an empty
	/// context and the digest size as length, so a 48-byte hash gives 48-byte secrets. New keys are
	/// then built from the replaced secrets, while the base secret is carried over unchanged.
	/// </summary>
	public CipherState NextState(CipherState state)
	{
		this.EnsureNotDisposed();
		KeySet keys = state.Resource;

		using (HashComputer2 hash = this.ResolveHash(state.HashAlgorithm))
		{
			ClientSecret clientSecret = this.UpdateClientSecret(keys.MacState, hash);
			ServerSecret serverSecret = this.UpdateServerSecret(keys.ChainState, hash);
			return this.CreateCipherState(new OperationArgs(state, ItemKey.Application, state.CipherSuite, keys.KeyState, hash), clientSecret, serverSecret);
		}
	}

	/// <summary>
	/// Only sets the flag that EnsureNotDisposed checks; the key schedule, factory and resolver are
	/// not disposed here.
	/// </summary>
	public void Dispose()
	{
		if (this.disposed)
			return;
		this.disposed = true;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (this.disposed)
			ExceptionHelpers.ThrowDisposed(this.GetType());
	}

	protected void OnDisposing(bool disposing)
	{
	}

	private ClientSecret UpdateClientSecret(ClientSecret secret, HashComputer2 hash)
	{
		return new ClientSecret(
			this.keySchedule.ExpandLabel(new EncryptionContext((Secret)secret, Tls13Constants.TrafficUpdate, new ValidatedBytes(Segment<byte>.Empty), HashComputer2.GetDigestSize(hash.Algorithm).Value, hash)),
			HashDigestExtensions.ToHashDigest(hash));
	}

	private ServerSecret UpdateServerSecret(ServerSecret secret, HashComputer2 hash)
	{
		return new ServerSecret(
			this.keySchedule.ExpandLabel(new EncryptionContext((Secret)secret, Tls13Constants.TrafficUpdate, new ValidatedBytes(Segment<byte>.Empty), HashComputer2.GetDigestSize(hash.Algorithm).Value, hash)),
			HashDigestExtensions.ToHashDigest(hash));
	}

	private static void ValidateArguments(CipherState state, HandshakeWriter writer)
	{
		if (state == null)
			throw new ArgumentNullException(StringLookup.GetString(60505));
		if (writer == null)
			throw new ArgumentNullException(StringLookup.GetString(58277));
	}

	/// <summary>
	/// Derives the client secret with InfoA and the server secret with InfoB, both from the same
	/// base secret and the writer's transcript hash, then hands both to CreateCipherState.
	/// </summary>
	private CipherState DeriveTrafficKeys(ExtendedOperationArgs args)
	{
		NonNegativeCount digest = HashDigestExtensions.ToHashDigest(args.HashAlgorithm);
		ClientSecret clientSecret = new ClientSecret(
			this.keySchedule.DeriveSecret(new EncryptionContext((Secret)args.Key, args.InfoA, args.Parameters.TranscriptHash, args.HashAlgorithm)),
			digest);
		ServerSecret serverSecret = new ServerSecret(
			this.keySchedule.DeriveSecret(new EncryptionContext((Secret)args.Key, args.InfoB, args.Parameters.TranscriptHash, args.HashAlgorithm)),
			digest);
		return this.CreateCipherState(args, clientSecret, serverSecret);
	}

	/// <summary>
	/// Turns the two traffic secrets into keys and nonces, builds this side's encryptor and
	/// decryptor, and places them in primary or secondary slots.
	/// </summary>
	private CipherState CreateCipherState(OperationArgs args, ClientSecret clientSecret, ServerSecret serverSecret)
	{
		SignatureScheme suite = args.Options;
		// The suite gives the key size in bits and ExpandKey requests its byte count; for example,
		// 256 bits gives a 32-byte key.
		OptionalLength keySize = ((IAeadCipherSource)this.cipherSuite).GetSecurityLevel(suite);
		HashComputer2 hash = args.HashAlgorithm;

		ValidatedKeyMaterial clientKey = this.CreateClientKey(clientSecret, keySize, hash);
		PositiveCount ivLength = ((IAeadCipherSource)this.cipherSuite).GetNonceSize(suite);
		ValidatedKeyBlob clientIv = this.CreateClientIv(clientSecret, ivLength, hash);
		MacKey serverKey = this.CreateServerKey(serverSecret, keySize, hash);
		CipherKey serverIv = this.CreateServerIv(serverSecret, ivLength, hash);

		EntryState context = args.Input.Context;
		bool isClient = context == EntryState.Client;
		// A client encrypts with its own secret and decrypts with the server's, and a server does
		// the opposite, so the two ends pair up.
		WriteSettings writer = isClient
			? CreateClientEncryptor(this.cipherSuite, suite, clientKey, clientIv)
			: CreateServerEncryptor(this.cipherSuite, suite, serverKey, serverIv);
		IPayloadHandler reader = isClient
			? CreateServerDecryptor(this.cipherSuite, suite, serverKey, serverIv)
			: CreateClientDecryptor(this.cipherSuite, suite, clientKey, clientIv);

		// In HandshakePending mode the client's encryptor and the server's decryptor go into
		// secondary slots and the matching primary slot stays empty. In every other mode both go
		// into primary slots.
		bool writerPending = isClient && args.Mode == ItemKey.HandshakePending;
		bool readerPending = !isClient && args.Mode == ItemKey.HandshakePending;
		// Binder and resumption secrets are carried over from the input; the base secret and both
		// traffic secrets are replaced.
		KeySet keys = args.Input.Resource;

		return new ManagedCipherState(
			context,
			args.Mode,
			writerPending ? Option<WriteSettings>.Empty : OptionBase.Some<WriteSettings>(writer),
			readerPending ? Option<IPayloadHandler>.Empty : OptionBase.Some<IPayloadHandler>(reader),
			writerPending ? OptionBase.Some<WriteSettings>(writer) : Option<WriteSettings>.Empty,
			readerPending ? OptionBase.Some<IPayloadHandler>(reader) : Option<IPayloadHandler>.Empty,
			new KeySet(args.Key, clientSecret, serverSecret, keys.Transform, keys.Counter),
			hash.Algorithm,
			args.Options).CreateWrapper();
	}

	private static IPayloadHandler CreateServerDecryptor(IAeadCipherProvider provider, SignatureScheme suite, MacKey key, CipherKey iv)
	{
		CbcDecryptor decryptor = provider.CreateCbcDecryptor(suite, key);
		decryptor.Initialize(iv);
		return decryptor;
	}

	private static IPayloadHandler CreateClientDecryptor(IAeadCipherCreator provider, SignatureScheme suite, ValidatedKeyMaterial key, ValidatedKeyBlob iv)
	{
		AeadDecryptor2 decryptor = provider.CreateAeadDecryptor(suite, key);
		decryptor.Initialize(iv);
		return decryptor;
	}

	private static WriteSettings CreateServerEncryptor(IAeadCipherFactory provider, SignatureScheme suite, MacKey key, CipherKey iv)
	{
		CbcEncryptor encryptor = provider.CreateCbcEncryptor(suite, key);
		encryptor.Initialize(iv);
		return encryptor;
	}

	private static WriteSettings CreateClientEncryptor(IAeadCipherLookup provider, SignatureScheme suite, ValidatedKeyMaterial key, ValidatedKeyBlob iv)
	{
		AeadEncryptor2 encryptor = provider.CreateAeadEncryptor(suite, key);
		encryptor.Initialize(iv);
		return encryptor;
	}

	private CipherKey CreateServerIv(ServerSecret secret, PositiveCount length, HashComputer2 hash)
	{
		return new CipherKey(this.ExpandIv((Secret)secret, hash, length), length);
	}

	private ValidatedKeyBlob CreateClientIv(ClientSecret secret, PositiveCount length, HashComputer2 hash)
	{
		return new ValidatedKeyBlob(this.ExpandIv((Secret)secret, hash, length), length);
	}

	private MacKey CreateServerKey(ServerSecret secret, OptionalLength keySize, HashComputer2 hash)
	{
		return new MacKey(this.ExpandKey((Secret)secret, hash, keySize), keySize);
	}

	private ValidatedKeyMaterial CreateClientKey(ClientSecret secret, OptionalLength keySize, HashComputer2 hash)
	{
		return new ValidatedKeyMaterial(this.ExpandKey((Secret)secret, hash, keySize), keySize);
	}

	/// <summary>
	/// ExpandIv and ExpandKey both use an empty context and differ only in label and requested
	/// length.
	/// </summary>
	private Segment<byte> ExpandIv(Secret secret, HashComputer2 hash, PositiveCount length)
	{
		return (Segment<byte>)this.keySchedule.ExpandLabel(new EncryptionContext(secret, Tls13Constants.Iv, new ValidatedBytes(Segment<byte>.Empty), (int)length, hash));
	}

	private Segment<byte> ExpandKey(Secret secret, HashComputer2 hash, OptionalLength keySize)
	{
		return (Segment<byte>)this.keySchedule.ExpandLabel(new EncryptionContext(secret, Tls13Constants.Key, new ValidatedBytes(Segment<byte>.Empty), keySize.ByteLength, hash));
	}

	private HashComputer2 CreateHash(HandshakeWriter writer)
	{
		return this.ResolveHash(writer.HashAlgorithm);
	}

	private HashComputer2 ResolveHash(HashingAlgorithmId algorithm)
	{
		return this.hashResolver.CreateHashComputer(algorithm);
	}

	/// <summary>
	/// Computes the 'derived' secret from a stage's base secret and the hash of an empty input; the
	/// next Extract uses it in the salt position.
	/// </summary>
	private PreBaseSecret DeriveFromBase(BaseSecret baseSecret, HashComputer2 hash, HandshakeWriter writer)
	{
		PreBaseSecret derived = new PreBaseSecret(
			this.keySchedule.DeriveSecret(new EncryptionContext((Secret)baseSecret, Tls13Constants.Derived, writer.EmptyHash, hash)),
			HashDigestExtensions.ToHashDigest(hash));
		return derived;
	}

	private Secret ExtractWithoutKey(HandshakeWriter writer, PreBaseSecret derivedSecret, HashComputer2 hash)
	{
		PseudoRandomKey key = this.keySchedule.Extract(new DecryptionContext(derivedSecret, new InputKeyMaterial((Segment<byte>)new byte[(int)writer.HashLength]), writer.HashLength, hash));
		return (Secret)key;
	}

	/// <summary>
	/// Creates the key exchange for the group from the private key's disposables. It then passes
	/// the key handle's bytes to Decrypt together with a request holding the writer's hash
	/// algorithm, the derived secret's bytes and a looked-up algorithm name. The result becomes the
	/// handshake secret, and the exchange object is disposed before the result is returned.
	/// </summary>
	private Secret ComputeSharedSecret(HandshakeWriter writer, PrivateKeyHandle privateKey, ExtensionType2 group, PreBaseSecret derivedSecret)
	{
		Secret result;
		using (IKeyExchange agreement = this.keyAgreementFactory.Create(group, privateKey.Disposables.GetValue()))
		{
			Segment<byte> keyBytes = privateKey.KeyBytes;
			HashRequest request = new HashRequest();
			request.Algorithm = writer.HashAlgorithm;
			request.Key = derivedSecret.SecretBytes.ToArray();
			request.AlgorithmName = StringLookup.GetString(60483);
			result = agreement.Decrypt(keyBytes, request);
		}
		return result;
	}

	/// <summary>
	/// Bundles what CreateCipherState needs: the state being advanced, the target mode, the suite,
	/// the new base secret and the open hash computer.
	/// </summary>
	private class OperationArgs
	{
		public OperationArgs(CipherState input, ItemKey mode, SignatureScheme options, BaseSecret key, HashComputer2 hashAlgorithm)
		{
			this.Input = input;
			this.Mode = mode;
			this.Options = options;
			this.Key = key;
			this.HashAlgorithm = hashAlgorithm;
		}

		public CipherState Input { get; private set; }

		public ItemKey Mode { get; private set; }

		public SignatureScheme Options { get; private set; }

		public BaseSecret Key { get; private set; }

		public HashComputer2 HashAlgorithm { get; private set; }
	}

	/// <summary>
	/// Adds the writer that supplies the transcript hash, plus the client (InfoA) and server
	/// (InfoB) labels read by DeriveTrafficKeys.
	/// </summary>
	private class ExtendedOperationArgs : OperationArgs
	{
		public ExtendedOperationArgs(CipherState input, ItemKey mode, HandshakeWriter parameters, SignatureScheme options, BaseSecret key, HashComputer2 hashAlgorithm, ProtocolLabel infoA, ProtocolLabel infoB)
			: base(input, mode, options, key, hashAlgorithm)
		{
			this.Parameters = parameters;
			this.InfoA = infoA;
			this.InfoB = infoB;
		}

		public HandshakeWriter Parameters { get; private set; }

		public ProtocolLabel InfoA { get; private set; }

		public ProtocolLabel InfoB { get; private set; }
	}
}

/// <summary>
/// Maps named key exchange groups to their algorithm parameters.
/// </summary>
internal static class KeyExchangeGroups
{
	public const string NamedGroupMessage = "Named group is not supported ('{0}').";

	/// <summary>
	/// Holds nine groups: four use ECDH with a curve name, and five use DiffieHellman with a bit
	/// length from 2048 to 8192.
	/// </summary>
	private static readonly Dictionary<ExtensionType2, KeyAlgorithmInfo2> groups;

	static KeyExchangeGroups()
	{
		Dictionary<ExtensionType2, KeyAlgorithmInfo2> supportedGroups = new Dictionary<ExtensionType2, KeyAlgorithmInfo2>();
		supportedGroups.Add(ExtensionType2.Secp256r1, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.ECDH, new NonEmptyText(StringLookup.GetString(60634))));
		supportedGroups.Add(ExtensionType2.Secp384r1, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.ECDH, new NonEmptyText(StringLookup.GetString(60624))));
		supportedGroups.Add(ExtensionType2.Secp521r1, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.ECDH, new NonEmptyText(StringLookup.GetString(60614))));
		supportedGroups.Add(ExtensionType2.X25519, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.ECDH, new NonEmptyText(StringLookup.GetString(6657))));
		supportedGroups.Add(ExtensionType2.Ffdhe2048, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.DiffieHellman, new OptionalLength(2048)));
		supportedGroups.Add(ExtensionType2.Ffdhe3072, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.DiffieHellman, new OptionalLength(3072)));
		supportedGroups.Add(ExtensionType2.Ffdhe4096, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.DiffieHellman, new OptionalLength(4096)));
		supportedGroups.Add(ExtensionType2.Ffdhe6144, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.DiffieHellman, new OptionalLength(6144)));
		supportedGroups.Add(ExtensionType2.Ffdhe8192, new KeyAlgorithmInfo2(AsymmetricKeyAlgorithmId.DiffieHellman, new OptionalLength(8192)));
		groups = supportedGroups;
	}

	/// <summary>
	/// Throws NotSupportedException, with the group's display name in the message, for any group
	/// outside the nine in the table.
	/// </summary>
	public static KeyAlgorithmInfo2 ToGroupParameters(this ExtensionType2 group)
	{
		KeyAlgorithmInfo2 info;
		if (!groups.TryGetValue(group, out info))
		{
			string format = StringLookup.GetString(60668);
			string message = StringUtilities.Format(format, new object[] { TlsValues.GetNamedGroupDisplayName(group) });
			throw new NotSupportedException(message);
		}
		return groups[group];
	}

	/// <summary>
	/// The null check runs at call time, but the filter itself runs only when the result is
	/// enumerated. A group is kept only when bit 0x100 of its numeric value is clear, so 0x0042
	/// passes and 0x0142 is dropped.
	/// </summary>
	public static IEnumerable<ExtensionType2> WhereSupported(this IEnumerable<ExtensionType2> source)
	{
		if (source == null)
			throw new ArgumentNullException(StringLookup.GetString(60566));
		return Enumerable.Where(source, group => ((int)group & 0x100) == 0);
	}
}
