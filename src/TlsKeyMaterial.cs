/// <summary>
/// Turns a negotiated TLS or SSL 3.0 cipher, the two hello randoms and a master secret into
/// record-protection objects for one side of a connection. The intended order is construction, then
/// DeriveMasterSecret or the MasterSecret setter, then GenerateKeyBlock. GenerateKeyBlock slices a
/// derived byte stream into MAC keys, write keys and IVs, then builds WriteCipher and ReadCipher
/// with the halves chosen by the client or server role. The stored master secret is also read later
/// by the handshake-hash and Finished computations, which branch on protocol version the same way
/// key generation does.
/// </summary>
internal class TlsKeyMaterial {
	/// <summary>
	/// ComputeHandshakeHash compares the caller's hash identifier against this value to choose the
	/// concatenated MD5 and SHA-1 path; SelectSignatureHash returns it for every protocol before
	/// TLS 1.2.
	/// </summary>
	private const Rebex.Security.Cryptography.HashingAlgorithmId Md5Sha1HashId = (Rebex.Security.Cryptography.HashingAlgorithmId) 0;
	
	private const Rebex.Security.Cryptography.HashingAlgorithmId DsaHashId = (Rebex.Security.Cryptography.HashingAlgorithmId) 1;
	
	/// <summary>
	/// Read only in ComputeHandshakeHash, for the MD5 half of the concatenated digest.
	/// </summary>
	private const Rebex.Security.Cryptography.HashingAlgorithmId Md5HashId = (Rebex.Security.Cryptography.HashingAlgorithmId) 65543;
	
	/// <summary>
	/// SelectSignatureHash tests the key algorithm against this before it looks at the protocol, so
	/// a match overrides the version-based choice.
	/// </summary>
	private const Rebex.Security.Certificates.KeyAlgorithm DsaKeyAlgorithm = (Rebex.Security.Certificates.KeyAlgorithm) 1;
	
	private Rebex.Net.TlsCipher cipher;
	
	/// <summary>
	/// Null until DeriveMasterSecret runs or the setter assigns it; key generation, the SSL 3.0
	/// handshake hash and the Finished computation all read it, so they must come afterwards.
	/// </summary>
	private byte[] masterSecret;
	
	/// <summary>
	/// Client random followed by server random, 64 bytes; seeds the master secret and every export
	/// key and IV step except the SSL 3.0 server ones.
	/// </summary>
	private byte[] clientServerRandom;
	
	/// <summary>
	/// Server random followed by client random; seeds the key block on both the TLS and SSL 3.0
	/// paths and the SSL 3.0 export server key and IV.
	/// </summary>
	private byte[] serverClientRandom;
	
	/// <summary>
	/// Decides which half of the key block this side writes with and which it reads with.
	/// </summary>
	private KeyUsage usage;
	
	private Rebex.Net.TlsProtocol protocol;
	
	/// <summary>
	/// Both cipher fields stay null until GenerateKeyBlock completes without an exception.
	/// </summary>
	private ICipher writeCipher;
	
	private ICipher readCipher;
	public ICipher WriteCipher
	{
		get
		{
			return writeCipher;
		}
	}
	public ICipher ReadCipher
	{
		get
		{
			return readCipher;
		}
	}
	public byte[] MasterSecret
	{
		get
		{
			return masterSecret;
		}
		set
		{
			masterSecret = value;
		}
	}
	public Rebex.Net.TlsCipher Cipher
	{
		get
		{
			return cipher;
		}
	}
	/// <summary>
	/// Only the first 32 bytes of each random are copied, and a shorter array makes Array.Copy
	/// throw. For example, client bytes C0..C31 and server bytes S0..S31 give clientServerRandom =
	/// C0..C31 S0..S31 and serverClientRandom = S0..S31 C0..C31. The protocol is read from the
	/// cipher once here and is never refreshed.
	/// </summary>
	public TlsKeyMaterial(Rebex.Net.TlsCipher tlsCipher, KeyUsage keyUsage, byte[] clientRandom, byte[] serverRandom) {
		cipher = tlsCipher;
		protocol = cipher.Protocol;
		usage = keyUsage;
		clientServerRandom = new byte[64];
		System.Array.Copy(clientRandom, 0, clientServerRandom, 0, 32);
		System.Array.Copy(serverRandom, 0, clientServerRandom, 32, 32);
		serverClientRandom = new byte[64];
		System.Array.Copy(serverRandom, 0, serverClientRandom, 0, 32);
		System.Array.Copy(clientRandom, 0, serverClientRandom, 32, 32);
	}
	/// <summary>
	/// TLS versions pass the suite's PRF hash and the client-first seed to the calculator. SSL 3.0
	/// requires the calculator to be a LegacyMasterSecret, so any other type throws
	/// InvalidCastException, and stretches its secret to 48 bytes with SSL 3.0 derivation.
	/// </summary>
	public void DeriveMasterSecret(MasterSecretCalculator calculator) {
		switch (protocol) {
		case Rebex.Net.TlsProtocol.TLS12:
		case Rebex.Net.TlsProtocol.TLS11:
		case Rebex.Net.TlsProtocol.TLS10:
			masterSecret = calculator.ComputeMasterSecret(protocol, cipher.PrfHashAlgorithm, clientServerRandom);
			break;
		case Rebex.Net.TlsProtocol.SSL30:
			LegacyMasterSecret legacySecret = (LegacyMasterSecret) calculator;
			Ssl3DeriveBytes ssl3DeriveBytes = new Ssl3DeriveBytes(legacySecret.MasterSecret, clientServerRandom);
			masterSecret = ssl3DeriveBytes.GetBytes(48);
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(507));
		}
		// Dispose is reached only on success; an unsupported protocol or a failed cast leaves the
		// calculator undisposed.
		calculator.Dispose();
	}
	/// <summary>
	/// TLS 1.2 uses the suite's PRF hash, while TLS 1.0 and 1.1 always use the combined MD5/SHA-1
	/// PRF whatever the suite declares.
	/// </summary>
	public void GenerateKeyBlock() {
		switch (protocol) {
		case Rebex.Net.TlsProtocol.TLS12:
			GenerateTlsKeys(cipher.PrfHashAlgorithm);
			break;
		case Rebex.Net.TlsProtocol.TLS10:
		case Rebex.Net.TlsProtocol.TLS11:
			GenerateTlsKeys(Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1);
			break;
		case Rebex.Net.TlsProtocol.SSL30:
			GenerateSsl3Keys();
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(507));
		}
	}
	
	/// <summary>
	/// Every GetBytes call continues where the previous one stopped, so the slices must be drawn in
	/// this fixed order: client MAC, server MAC, client key, server key, client IV, server IV.
	/// Reordering them would give the two peers different keys. For example, a CBC suite with
	/// MacSize 20, KeyMaterialSize 16 and IvSize 16 takes bytes 0–19, 20–39, 40–55, 56–71, 72–87
	/// and 88–103.
	/// </summary>
	private void GenerateTlsKeys(Rebex.Security.Certificates.SignatureHashAlgorithm prfHash) {
		CombinedPrfDeriveBytes keyBlock = new CombinedPrfDeriveBytes(prfHash, masterSecret, StringLookup.GetString(405), serverClientRandom);
		byte[] clientMacKey = null;
		byte[] serverMacKey = null;
		// GCM has no separate MAC key, so no bytes are drawn and the later slices move forward by
		// twice MacSize.
		if (cipher.CipherMode != Rebex.Net.TlsBulkCipherMode.GCM) {
			clientMacKey = keyBlock.GetBytes(cipher.MacSize);
			serverMacKey = keyBlock.GetBytes(cipher.MacSize);
		}
		byte[] clientWriteKey = keyBlock.GetBytes(cipher.KeyMaterialSize);
		byte[] serverWriteKey = keyBlock.GetBytes(cipher.KeyMaterialSize);
		byte[] clientIv = null;
		byte[] serverIv = null;
		// For export suites, the key-block slices are only inputs. Each final write key is
		// re-derived to KeySize bytes by a second PRF that uses the raw slice as its secret and
		// the client-first seed. CBC IVs come from a PRF with an empty secret, client IV first,
		// and are never taken from the key block.
		if (cipher.Exportable) {
			CombinedPrfDeriveBytes clientKeyDerive = new CombinedPrfDeriveBytes(prfHash, clientWriteKey, StringLookup.GetString(391), clientServerRandom);
			clientWriteKey = clientKeyDerive.GetBytes(cipher.KeySize);
			clientKeyDerive.Close();
			CombinedPrfDeriveBytes serverKeyDerive = new CombinedPrfDeriveBytes(prfHash, serverWriteKey, StringLookup.GetString(438), clientServerRandom);
			serverWriteKey = serverKeyDerive.GetBytes(cipher.KeySize);
			serverKeyDerive.Close();
			if (cipher.Cbc) {
				CombinedPrfDeriveBytes ivDerive = new CombinedPrfDeriveBytes(prfHash, new byte[0], StringLookup.GetString(421), clientServerRandom);
				clientIv = ivDerive.GetBytes(cipher.IvSize);
				serverIv = ivDerive.GetBytes(cipher.IvSize);
				ivDerive.Close();
			}
		} else if (cipher.CipherMode != Rebex.Net.TlsBulkCipherMode.Stream) {
			clientIv = keyBlock.GetBytes(cipher.IvSize);
			serverIv = keyBlock.GetBytes(cipher.IvSize);
		}
		keyBlock.Close();
		TlsKeyMaterial.MacKey clientMac = null;
		TlsKeyMaterial.MacKey serverMac = null;
		// Both MAC objects stay null for GCM; CreateAeadCiphers does not take them.
		if (cipher.CipherMode != Rebex.Net.TlsBulkCipherMode.GCM) {
			clientMac = new TlsKeyMaterial.MacKey(cipher.MacAlgorithm, clientMacKey);
			serverMac = new TlsKeyMaterial.MacKey(cipher.MacAlgorithm, serverMacKey);
		}
		switch (cipher.CipherMode) {
		case Rebex.Net.TlsBulkCipherMode.Stream:
			CreateStreamCiphers(clientMac, serverMac, clientWriteKey, serverWriteKey);
			break;
		case Rebex.Net.TlsBulkCipherMode.CBC:
			CreateBlockCiphers(clientMac, serverMac, clientWriteKey, serverWriteKey, clientIv, serverIv);
			break;
		case Rebex.Net.TlsBulkCipherMode.GCM:
			CreateAeadCiphers(clientWriteKey, serverWriteKey, clientIv, serverIv);
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(116));
		}
	}
	
	/// <summary>
	/// Slices are drawn in the same order as on the TLS path, seeded server-first. For export
	/// suites, each write key is the first KeySize bytes of MD5(raw key || random), using the
	/// client-first random for the client and the server-first random for the server. The IVs are
	/// the first BlockSize bytes of MD5 over the matching random alone. Because MD5 yields 16
	/// bytes, a KeySize or BlockSize above 16 makes Array.Copy throw. Only stream and CBC modes are
	/// accepted here.
	/// </summary>
	private void GenerateSsl3Keys() {
		Ssl3DeriveBytes keyBlock = new Ssl3DeriveBytes(masterSecret, serverClientRandom);
		byte[] clientMacKey = keyBlock.GetBytes(cipher.MacSize);
		byte[] serverMacKey = keyBlock.GetBytes(cipher.MacSize);
		byte[] clientWriteKey = keyBlock.GetBytes(cipher.KeyMaterialSize);
		byte[] serverWriteKey = keyBlock.GetBytes(cipher.KeyMaterialSize);
		byte[] clientIv = null;
		byte[] serverIv = null;
		if (cipher.Exportable) {
			IHashAlgorithm md5Hash = new HashComputer2(Rebex.Security.Cryptography.HashingAlgorithmId.MD5).CreateHashTransform();
			// Reset before each digest so that input from an earlier key cannot carry into the
			// next one.
			md5Hash.Reset();
			md5Hash.HashCore2(clientWriteKey, 0, clientWriteKey.Length);
			md5Hash.HashCore2(clientServerRandom, 0, clientServerRandom.Length);
			clientWriteKey = new byte[cipher.KeySize];
			System.Array.Copy(md5Hash.HashFinal2(), 0, clientWriteKey, 0, cipher.KeySize);
			md5Hash.Reset();
			md5Hash.HashCore2(serverWriteKey, 0, serverWriteKey.Length);
			md5Hash.HashCore2(serverClientRandom, 0, serverClientRandom.Length);
			serverWriteKey = new byte[cipher.KeySize];
			System.Array.Copy(md5Hash.HashFinal2(), 0, serverWriteKey, 0, cipher.KeySize);
			if (cipher.Cbc) {
				md5Hash.Reset();
				md5Hash.HashCore2(clientServerRandom, 0, clientServerRandom.Length);
				clientIv = new byte[cipher.BlockSize];
				System.Array.Copy(md5Hash.HashFinal2(), 0, clientIv, 0, cipher.BlockSize);
				md5Hash.Reset();
				md5Hash.HashCore2(serverClientRandom, 0, serverClientRandom.Length);
				serverIv = new byte[cipher.BlockSize];
				System.Array.Copy(md5Hash.HashFinal2(), 0, serverIv, 0, cipher.BlockSize);
			}
		} else if (cipher.Cbc) {
			// Unlike the TLS path, SSL 3.0 sizes its IVs by BlockSize, not IvSize.
			clientIv = keyBlock.GetBytes(cipher.BlockSize);
			serverIv = keyBlock.GetBytes(cipher.BlockSize);
		}
		TlsKeyMaterial.MacKey clientMac = new TlsKeyMaterial.MacKey(cipher.MacAlgorithm, clientMacKey);
		TlsKeyMaterial.MacKey serverMac = new TlsKeyMaterial.MacKey(cipher.MacAlgorithm, serverMacKey);
		switch (cipher.CipherMode) {
		case Rebex.Net.TlsBulkCipherMode.Stream:
			CreateStreamCiphers(clientMac, serverMac, clientWriteKey, serverWriteKey);
			break;
		case Rebex.Net.TlsBulkCipherMode.CBC:
			CreateBlockCiphers(clientMac, serverMac, clientWriteKey, serverWriteKey, clientIv, serverIv);
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(116));
		}
	}
	
	/// <summary>
	/// Maps the suite's block algorithm to symmetric settings, then builds a MAC-plus-cipher
	/// wrapper for each direction. One settings object serves both directions, so each transform is
	/// created right after its own key and IV are set.
	/// </summary>
	private void CreateBlockCiphers(TlsKeyMaterial.MacKey clientMac, TlsKeyMaterial.MacKey serverMac, byte[] clientWriteKey, byte[] serverWriteKey, byte[] clientIv, byte[] serverIv) {
		SymmetricCryptoSettings symmetricSettings;
		switch (cipher.CipherAlgorithm) {
		case Rebex.Net.TlsBulkCipherAlgorithm.RC2:
			symmetricSettings = new SymmetricCryptoSettings(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcTwo);
			break;
		case Rebex.Net.TlsBulkCipherAlgorithm.DES:
			symmetricSettings = new SymmetricCryptoSettings(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.DES);
			break;
		case Rebex.Net.TlsBulkCipherAlgorithm.TripleDES:
			symmetricSettings = new SymmetricCryptoSettings(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.TripleDES);
			break;
		case Rebex.Net.TlsBulkCipherAlgorithm.AES:
			symmetricSettings = new SymmetricCryptoSettings(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES);
			break;
		case Rebex.Net.TlsBulkCipherAlgorithm.Twofish:
			symmetricSettings = new SymmetricCryptoSettings(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.Twofish);
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(116));
		}
		// The suite gives the block size in bytes and the settings expect bits; for example, an
		// AES block of 16 becomes 128.
		symmetricSettings.BlockSize = cipher.BlockSize * 8;
		// With no padding, each transform works only on the whole blocks it is handed.
		symmetricSettings.Padding = System.Security.Cryptography.PaddingMode.None;
		// A client encrypts with the client key, IV and MAC and decrypts with the server's; a
		// server does the reverse. Any other role throws before either cipher is assigned.
		switch (usage) {
		case KeyUsage.Client:
			symmetricSettings.SetKey(clientWriteKey);
			symmetricSettings.SetIv(clientIv);
			writeCipher = new SealingCipher(clientMac.CreateHmac(protocol), symmetricSettings.CreateEncryptor(), cipher.Cbc, protocol);
			symmetricSettings.SetKey(serverWriteKey);
			symmetricSettings.SetIv(serverIv);
			readCipher = new OpeningCipher(serverMac.CreateHmac(protocol), symmetricSettings.CreateDecryptor(), cipher.Cbc, protocol);
			return;
		case KeyUsage.Server:
			symmetricSettings.SetKey(serverWriteKey);
			symmetricSettings.SetIv(serverIv);
			writeCipher = new SealingCipher(serverMac.CreateHmac(protocol), symmetricSettings.CreateEncryptor(), cipher.Cbc, protocol);
			symmetricSettings.SetKey(clientWriteKey);
			symmetricSettings.SetIv(clientIv);
			readCipher = new OpeningCipher(clientMac.CreateHmac(protocol), symmetricSettings.CreateDecryptor(), cipher.Cbc, protocol);
			return;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(604));
		}
	}
	
	/// <summary>
	/// Picks own and peer key/IV pairs by role first, so both algorithm branches share one mapping.
	/// AES runs as GCM with the suite's block and tag sizes, and ChaCha20-Poly1305 uses its own
	/// transforms. The IVs are the key-block slices drawn in GenerateTlsKeys.
	/// </summary>
	private void CreateAeadCiphers(byte[] clientWriteKey, byte[] serverWriteKey, byte[] clientIv, byte[] serverIv) {
		byte[] ownWriteKey;
		byte[] peerWriteKey;
		byte[] ownWriteIv;
		byte[] peerWriteIv;
		switch (usage) {
		case KeyUsage.Client:
			ownWriteKey = clientWriteKey;
			ownWriteIv = clientIv;
			peerWriteKey = serverWriteKey;
			peerWriteIv = serverIv;
			break;
		case KeyUsage.Server:
			ownWriteKey = serverWriteKey;
			ownWriteIv = serverIv;
			peerWriteKey = clientWriteKey;
			peerWriteIv = clientIv;
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(604));
		}
		IEncryptTransform encryptTransform;
		IDecryptTransform decryptTransform;
		switch (cipher.CipherAlgorithm) {
		case Rebex.Net.TlsBulkCipherAlgorithm.AES:
		{
			int blockSize = cipher.BlockSize;
			int tagSize = cipher.AuthTagSize;
			encryptTransform = CipherEngineFactory.CreateGcmEncryptor(ownWriteKey, blockSize, tagSize);
			decryptTransform = CipherEngineFactory.CreateGcmDecryptor(peerWriteKey, blockSize, tagSize);
			writeCipher = new StreamSealer(encryptTransform, ownWriteIv);
			readCipher = new StreamOpener(decryptTransform, peerWriteIv);
			break;
		}
		case Rebex.Net.TlsBulkCipherAlgorithm.Chacha20Poly1305:
			encryptTransform = new AeadEncryptor(ownWriteKey);
			decryptTransform = new AeadDecryptor(peerWriteKey);
			writeCipher = new RecordEncryptor(encryptTransform, ownWriteIv);
			readCipher = new RecordDecryptor2(decryptTransform, peerWriteIv);
			break;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(116));
		}
	}
	
	/// <summary>
	/// RC4 is the only stream algorithm accepted. No IV is involved, and the role decides key and
	/// MAC pairing exactly as for block ciphers.
	/// </summary>
	private void CreateStreamCiphers(TlsKeyMaterial.MacKey clientMac, TlsKeyMaterial.MacKey serverMac, byte[] clientWriteKey, byte[] serverWriteKey) {
		switch (cipher.CipherAlgorithm) {
		case Rebex.Net.TlsBulkCipherAlgorithm.RC4:
		{
			SymmetricCryptoSettings symmetricSettings = new SymmetricCryptoSettings(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.ArcFour);
			switch (usage) {
			case KeyUsage.Client:
				symmetricSettings.SetKey(clientWriteKey);
				writeCipher = new SealingCipher(clientMac.CreateHmac(protocol), symmetricSettings.CreateEncryptor(), cipher.Cbc, protocol);
				symmetricSettings.SetKey(serverWriteKey);
				readCipher = new OpeningCipher(serverMac.CreateHmac(protocol), symmetricSettings.CreateDecryptor(), cipher.Cbc, protocol);
				return;
			case KeyUsage.Server:
				symmetricSettings.SetKey(serverWriteKey);
				writeCipher = new SealingCipher(serverMac.CreateHmac(protocol), symmetricSettings.CreateEncryptor(), cipher.Cbc, protocol);
				symmetricSettings.SetKey(clientWriteKey);
				readCipher = new OpeningCipher(clientMac.CreateHmac(protocol), symmetricSettings.CreateDecryptor(), cipher.Cbc, protocol);
				return;
			default:
				throw new System.NotSupportedException(StringLookup.GetString(604));
			}
		}
		default:
			throw new System.NotSupportedException(StringLookup.GetString(116));
		}
	}
	/// <summary>
	/// A key algorithm matching DsaKeyAlgorithm always yields DsaHashId and SHA-1, whatever the
	/// protocol. Otherwise the incoming signatureHash value matters only under TLS 1.2. There, a
	/// value above 4 selects SHA-256 when that hash is available, and anything else falls back to
	/// SHA-1; for example, an incoming 4 yields SHA-1. Older protocols always get the combined
	/// MD5/SHA-1 pair.
	/// </summary>
	public void SelectSignatureHash(Rebex.Security.Certificates.KeyAlgorithm keyAlgorithm, ref Rebex.Security.Certificates.SignatureHashAlgorithm signatureHash, out Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm) {
		if (keyAlgorithm == DsaKeyAlgorithm) {
			hashAlgorithm = DsaHashId;
			signatureHash = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1;
			return;
		}
		switch (protocol) {
		case Rebex.Net.TlsProtocol.TLS12:
			if ((int) signatureHash > 4 && HashComputer2.IsSupported(Rebex.Security.Cryptography.HashingAlgorithmId.SHA256)) {
				hashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA256;
				signatureHash = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256;
				return;
			}
			hashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA1;
			signatureHash = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1;
			return;
		case Rebex.Net.TlsProtocol.TLS10:
		case Rebex.Net.TlsProtocol.TLS11:
		case Rebex.Net.TlsProtocol.SSL30:
			hashAlgorithm = Md5Sha1HashId;
			signatureHash = Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1;
			return;
		default:
			throw new System.NotSupportedException(StringLookup.GetString(507));
		}
	}
	/// <summary>
	/// Hashes only the first Length bytes of the stream's buffer, because GetBuffer can return
	/// unused capacity beyond the written data. SSL 3.0 ignores hashAlgorithm and returns a digest
	/// that mixes in the master secret.
	/// </summary>
	public byte[] ComputeHandshakeHash(System.IO.MemoryStream handshakeMessages, Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm) {
		if (protocol == Rebex.Net.TlsProtocol.SSL30) {
			using (Md5Sha1Hash ssl3Hash = new Md5Sha1Hash(Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1)) {
				ssl3Hash.HashCore2(handshakeMessages.GetBuffer(), 0, (int) handshakeMessages.Length);
				return ssl3Hash.ComputeSecretDigest(masterSecret);
			}
		}
		// The combined identifier returns the MD5 digest followed by the SHA-1 digest, 16 + 20 =
		// 36 bytes.
		if (hashAlgorithm == Md5Sha1HashId) {
			byte[] buffer = handshakeMessages.GetBuffer();
			byte[] md5Hash;
			using (HashComputer2 md5Computer = new HashComputer2(Md5HashId)) {
				md5Hash = md5Computer.ComputeHashCore(buffer, 0, (int) handshakeMessages.Length);
			}
			byte[] sha1Hash;
			using (HashComputer2 sha1Computer = new HashComputer2(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1)) {
				sha1Hash = sha1Computer.ComputeHashCore(buffer, 0, (int) handshakeMessages.Length);
			}
			return ByteArrayUtilities.Concat(md5Hash, sha1Hash);
		}
		byte[] result;
		using (IHashAlgorithm hash = new HashComputer2(hashAlgorithm).CreateHashTransform()) {
			hash.HashCore2(handshakeMessages.GetBuffer(), 0, (int) handshakeMessages.Length);
			result = hash.HashFinal2();
		}
		return result;
	}
	/// <summary>
	/// TLS hashes the transcript with the PRF hash, using the combined MD5/SHA-1 pair for 1.0 and
	/// 1.1. It then runs the PRF over the master secret, a sender label and that hash. SSL 3.0
	/// appends a four-byte sender label to the transcript and returns a digest keyed by the master
	/// secret.
	/// </summary>
	public byte[] ComputeFinishedData(System.IO.MemoryStream handshakeMessages, KeyUsage sender) {
		Rebex.Security.Certificates.SignatureHashAlgorithm prfHash;
		switch (protocol) {
		case Rebex.Net.TlsProtocol.TLS12:
			prfHash = cipher.PrfHashAlgorithm;
			break;
		case Rebex.Net.TlsProtocol.TLS10:
		case Rebex.Net.TlsProtocol.TLS11:
			prfHash = Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1;
			break;
		case Rebex.Net.TlsProtocol.SSL30:
		{
			byte[] senderLabel;
			// Every role other than Client takes the second label.
			if (sender == KeyUsage.Client) {
				senderLabel = new byte[]
				{
					67,
					76,
					78,
					84
				};
			} else {
				senderLabel = new byte[]
				{
					83,
					82,
					86,
					82
				};
			}
			using (Md5Sha1Hash ssl3Hash = new Md5Sha1Hash(Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1)) {
				ssl3Hash.HashCore2(handshakeMessages.GetBuffer(), 0, (int) handshakeMessages.Length);
				ssl3Hash.HashCore2(senderLabel, 0, senderLabel.Length);
				return ssl3Hash.ComputeSecretDigest(masterSecret);
			}
		}
		default:
			throw new System.NotSupportedException(StringLookup.GetString(507));
		}
		string label;
		// As on the SSL 3.0 path, every sender other than Client selects the second label.
		if (sender == KeyUsage.Client) {
			label = StringLookup.GetString(584);
		} else {
			label = StringLookup.GetString(632);
		}
		byte[] handshakeHash;
		using (Md5Sha1Hash hash = new Md5Sha1Hash(prfHash)) {
			hash.HashCore2(handshakeMessages.GetBuffer(), 0, (int) handshakeMessages.Length);
			handshakeHash = hash.HashFinal2();
		}
		System.Security.Cryptography.DeriveBytes deriveBytes = new CombinedPrfDeriveBytes(prfHash, masterSecret, label, handshakeHash);
		// TLS Finished verify data is a fixed 12 bytes whatever the PRF hash.
		return deriveBytes.GetBytes(12);
	}
	/// <summary>
	/// Pairs a hash identifier with a raw MAC key. An unsupported suite MAC algorithm throws here,
	/// during key generation and before either cipher field is assigned.
	/// </summary>
	private class MacKey {
		private readonly Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm;
		
		private readonly byte[] key;
		public MacKey(Rebex.Net.TlsMacAlgorithm macAlgorithm, byte[] macKey) {
			switch (macAlgorithm) {
			case Rebex.Net.TlsMacAlgorithm.MD5:
				hashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.MD5;
				break;
			case Rebex.Net.TlsMacAlgorithm.SHA1:
				hashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA1;
				break;
			case Rebex.Net.TlsMacAlgorithm.SHA256:
				hashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA256;
				break;
			case Rebex.Net.TlsMacAlgorithm.SHA384:
				hashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA384;
				break;
			default:
				throw new System.NotSupportedException(StringLookup.GetString(616));
			}
			key = macKey;
		}
		/// <summary>
		/// SSL 3.0 gets the dedicated Hmac type in record mode; every other protocol gets a hash
		/// computer switched to HMAC state with this key. Each call builds a new transform.
		/// </summary>
		public IHashAlgorithm CreateHmac(Rebex.Net.TlsProtocol tlsProtocol) {
			if (tlsProtocol == Rebex.Net.TlsProtocol.SSL30) {
				return new Hmac(hashAlgorithm, key, Ssl3MacMode.Record);
			}
			HashComputer2 hashComputer = new HashComputer2(hashAlgorithm);
			hashComputer.State = ChannelMode.Hmac;
			hashComputer.SetKey(key);
			return hashComputer.CreateHashTransform();
		}
	}
}
