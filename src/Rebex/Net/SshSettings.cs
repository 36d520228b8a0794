using System;
using System.Collections.Generic;

namespace Rebex.Net
{
	/// <summary>
	/// SSH algorithm settings shared by the client and the server: which algorithms are offered, in
	/// which order, and the limits checked during key exchange. A read-only copy cannot be changed.
	/// </summary>
	public class SshSettings
	{
		/// <summary>
		/// The names are the ones KeyExchangeInitMessage.NegotiateKeyExchange maps to each
		/// SshKeyExchangeAlgorithm member, in the order GetKeyExchangeNames offers them.
		/// </summary>
		private static readonly string[] KeyExchangeNames = new string[] { StringLookup.GetString(20809), StringLookup.GetString(20855), StringLookup.GetString(20610), StringLookup.GetString(20655), StringLookup.GetString(20828), StringLookup.GetString(20711), StringLookup.GetString(20580), StringLookup.GetString(20520), StringLookup.GetString(22432), StringLookup.GetString(22460), StringLookup.GetString(20682), StringLookup.GetString(22423) };

		/// <summary>
		/// The names KeyExchangeInitMessage and SshPublicKey.GetAlgorithm map to each SshHostKeyAlgorithm
		/// member, in the order BuildHostKeyNames offers them.
		/// </summary>
		private static readonly string[] HostKeyNames = new string[] { StringLookup.GetString(22495), StringLookup.GetString(22483), StringLookup.GetString(22527), StringLookup.GetString(22507), StringLookup.GetString(22346), StringLookup.GetString(22359), StringLookup.GetString(22367), StringLookup.GetString(22374), StringLookup.GetString(22302), StringLookup.GetString(22286) };

		/// <summary>
		/// The cipher names BuildEncryptionNames can offer, in its order.
		/// </summary>
		private static readonly string[] EncryptionNames = new string[] { "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "chacha20-poly1305@openssh.com", "aes128-ctr", "aes256-ctr", "aes192-ctr", "3des-ctr", "twofish128-ctr", "twofish256-ctr", "twofish192-ctr", "blowfish-ctr", "aes128-cbc", "aes256-cbc", "aes192-cbc", "3des-cbc", "twofish128-cbc", "twofish256-cbc", "twofish192-cbc", "twofish-cbc", "blowfish-cbc", "arcfour", "arcfour128", "arcfour256" };

		/// <summary>
		/// The full-length, non-ETM names KeyExchangeInitMessage.CreateMacDescriptor maps to each
		/// SshMacAlgorithm member, in the order BuildMacNames offers them.
		/// </summary>
		private static readonly string[] MacNames = new string[] { StringLookup.GetString(20894), StringLookup.GetString(20880), StringLookup.GetString(20981), StringLookup.GetString(20938) };

		private SshKeyExchangeAlgorithm keyExchangeAlgorithms;
		private SshHostKeyAlgorithm hostKeyAlgorithms;
		private SshEncryptionAlgorithm encryptionAlgorithms;
		private SshEncryptionMode encryptionMode;
		private SshMacAlgorithm macAlgorithms;
		private AuthFlags authenticationMethods;
		private bool compressionEnabled;
		private int compressionLevel;
		private int receiveBufferSize;
		private int sendBufferSize;
		private bool frozen;

		public SshSettings()
		{
			keyExchangeAlgorithms = SshKeyExchangeAlgorithm.Any;
			hostKeyAlgorithms = SshHostKeyAlgorithm.Any;
			encryptionAlgorithms = SshEncryptionAlgorithm.Any;
			encryptionMode = SshEncryptionMode.Any;
			macAlgorithms = SshMacAlgorithm.Any;
			authenticationMethods = AuthFlags.Password | AuthFlags.PublicKey | AuthFlags.KeyboardInteractive | AuthFlags.Gssapi;
			compressionLevel = 6;
			receiveBufferSize = 1024;
			sendBufferSize = 1024;
		}

		public bool IsFrozen
		{
			get { return frozen; }
		}

		public SshEncryptionAlgorithm EncryptionAlgorithms
		{
			get { return encryptionAlgorithms; }
			set { CheckWritable(); encryptionAlgorithms = value; }
		}

		public SshEncryptionMode EncryptionMode
		{
			get { return encryptionMode; }
			set { CheckWritable(); encryptionMode = value; }
		}

		/// <summary>
		/// Allowed sign-in methods.
		/// </summary>
		internal AuthFlags AuthenticationMethods
		{
			get { return authenticationMethods; }
			set { CheckWritable(); authenticationMethods = value; }
		}

		public bool CompressionEnabled
		{
			get { return compressionEnabled; }
			set { CheckWritable(); compressionEnabled = value; }
		}

		/// <summary>
		/// Deflate level, 1 (fastest) to 9 (best).
		/// </summary>
		public int CompressionLevel
		{
			get { return compressionLevel; }
			set { CheckWritable(); compressionLevel = value; }
		}

		/// <summary>
		/// Smallest Diffie-Hellman group size in bits that is accepted.
		/// </summary>
		public int ReceiveBufferSize
		{
			get { return receiveBufferSize; }
			set { CheckWritable(); receiveBufferSize = value; }
		}

		/// <summary>
		/// Smallest RSA key size in bits that is accepted.
		/// </summary>
		public int SendBufferSize
		{
			get { return sendBufferSize; }
			set { CheckWritable(); sendBufferSize = value; }
		}

		private void CheckWritable()
		{
			if (frozen)
				throw new InvalidOperationException();
		}

		/// <summary>
		/// A writable copy, also of a read-only instance.
		/// </summary>
		public SshSettings Clone()
		{
			SshSettings copy = (SshSettings)MemberwiseClone();
			copy.frozen = false;
			return copy;
		}

		/// <summary>
		/// Returns a read-only copy; a read-only instance is returned as is.
		/// </summary>
		public SshSettings MakeReadOnly()
		{
			if (frozen)
				return this;
			SshSettings copy = Clone();
			copy.frozen = true;
			return copy;
		}

		/// <summary>
		/// The identification line without its line end, e.g. "SSH-2.0-Product_1.0.0.0".
		/// </summary>
		public string GetSoftwareVersionString(string product, Version version)
		{
			return "SSH-2.0-" + product + "_" + version;
		}

		/// <summary>
		/// The enabled key exchange names. DiffieHellmanOakleyGroupSHA512 gives the group 16 and
		/// group 18 names. The client flag makes no difference.
		/// </summary>
		public string[] GetKeyExchangeNames(bool client)
		{
			List<string> names = new List<string>();
			AddIf(names, SshKeyExchangeAlgorithm.Curve25519, StringLookup.GetString(20809), StringLookup.GetString(20855));
			AddIf(names, SshKeyExchangeAlgorithm.ECDiffieHellmanNistP256, StringLookup.GetString(20610));
			AddIf(names, SshKeyExchangeAlgorithm.ECDiffieHellmanNistP384, StringLookup.GetString(20655));
			AddIf(names, SshKeyExchangeAlgorithm.ECDiffieHellmanNistP521, StringLookup.GetString(20828));
			AddIf(names, SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA256, StringLookup.GetString(20711));
			AddIf(names, SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA512, StringLookup.GetString(20580), StringLookup.GetString(20520));
			AddIf(names, SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA256, StringLookup.GetString(22432));
			AddIf(names, SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1, StringLookup.GetString(22460));
			AddIf(names, SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1, StringLookup.GetString(20682));
			AddIf(names, SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1, StringLookup.GetString(22423));
			return names.ToArray();
		}

		/// <summary>
		/// The list a client offers to a server.
		/// </summary>
		public string[] GetServerKeyExchangeNames()
		{
			return GetKeyExchangeNames(true);
		}

		private void AddIf(List<string> names, SshKeyExchangeAlgorithm algorithm, params string[] algorithmNames)
		{
			if ((keyExchangeAlgorithms & algorithm) != 0)
				names.AddRange(algorithmNames);
		}

		/// <summary>
		/// Names for the enabled host key types that are also in keyTypes (plain keys) or certificateTypes
		/// (certificate keys, RSA and DSS only). RSA keys offer the SHA-512, then the SHA-256 signature
		/// name before the plain key type name.
		/// </summary>
		public string[] BuildHostKeyNames(bool client, SshHostKeyAlgorithm keyTypes, SshHostKeyAlgorithm certificateTypes)
		{
			SshHostKeyAlgorithm plain = keyTypes & hostKeyAlgorithms;
			SshHostKeyAlgorithm certificates = (hostKeyAlgorithms & SshHostKeyAlgorithm.Certificate) != 0 ? certificateTypes : SshHostKeyAlgorithm.None;
			List<string> names = new List<string>();
			if ((plain & SshHostKeyAlgorithm.ED25519) != 0)
				names.Add(StringLookup.GetString(22495));
			if ((plain & SshHostKeyAlgorithm.ECDsaNistP256) != 0)
				names.Add(StringLookup.GetString(22483));
			if ((plain & SshHostKeyAlgorithm.ECDsaNistP384) != 0)
				names.Add(StringLookup.GetString(22527));
			if ((plain & SshHostKeyAlgorithm.ECDsaNistP521) != 0)
				names.Add(StringLookup.GetString(22507));
			if ((plain & SshHostKeyAlgorithm.RSA) != 0)
				names.AddRange(new string[] { StringLookup.GetString(22346), StringLookup.GetString(22359), StringLookup.GetString(22367) });
			if ((plain & SshHostKeyAlgorithm.DSS) != 0)
				names.Add(StringLookup.GetString(22374));
			if ((certificates & SshHostKeyAlgorithm.RSA) != 0)
				names.Add(StringLookup.GetString(22302));
			if ((certificates & SshHostKeyAlgorithm.DSS) != 0)
				names.Add(StringLookup.GetString(22286));
			return names.ToArray();
		}

		/// <summary>
		/// The enabled cipher names: AEAD ciphers first, then CTR, then CBC, then RC4.
		/// </summary>
		public string[] BuildEncryptionNames(string serverVersion)
		{
			List<string> names = new List<string>();
			bool aes = (encryptionAlgorithms & SshEncryptionAlgorithm.AES) != 0;
			if ((encryptionMode & SshEncryptionMode.AEAD) != 0)
			{
				if (aes)
					names.AddRange(new string[] { "aes256-gcm@openssh.com", "aes128-gcm@openssh.com" });
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.Chacha20Poly1305) != 0)
					names.Add("chacha20-poly1305@openssh.com");
			}
			if ((encryptionMode & SshEncryptionMode.CTR) != 0)
			{
				if (aes)
					names.AddRange(new string[] { "aes128-ctr", "aes256-ctr", "aes192-ctr" });
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.TripleDES) != 0)
					names.Add("3des-ctr");
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.Twofish) != 0)
					names.AddRange(new string[] { "twofish128-ctr", "twofish256-ctr", "twofish192-ctr" });
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.Blowfish) != 0)
					names.Add("blowfish-ctr");
			}
			if ((encryptionMode & SshEncryptionMode.CBC) != 0)
			{
				if (aes)
					names.AddRange(new string[] { "aes128-cbc", "aes256-cbc", "aes192-cbc" });
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.TripleDES) != 0)
					names.Add("3des-cbc");
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.Twofish) != 0)
					names.AddRange(new string[] { "twofish128-cbc", "twofish256-cbc", "twofish192-cbc", "twofish-cbc" });
				if ((encryptionAlgorithms & SshEncryptionAlgorithm.Blowfish) != 0)
					names.Add("blowfish-cbc");
			}
			if ((encryptionAlgorithms & SshEncryptionAlgorithm.RC4) != 0)
				names.AddRange(new string[] { "arcfour", "arcfour128", "arcfour256" });
			return names.ToArray();
		}

		/// <summary>
		/// The cipher names this library implements; a server offers only names from this list.
		/// </summary>
		public string[] GetEncryptionNameOverrides()
		{
			return (string[])EncryptionNames.Clone();
		}

		/// <summary>
		/// The enabled MAC names, SHA-2 first.
		/// </summary>
		public string[] BuildMacNames(string serverVersion, bool client, bool server)
		{
			List<string> names = new List<string>();
			if ((macAlgorithms & SshMacAlgorithm.SHA256) != 0)
				names.Add(StringLookup.GetString(20894));
			if ((macAlgorithms & SshMacAlgorithm.SHA512) != 0)
				names.Add(StringLookup.GetString(20880));
			if ((macAlgorithms & SshMacAlgorithm.SHA1) != 0)
				names.Add(StringLookup.GetString(20981));
			if ((macAlgorithms & SshMacAlgorithm.MD5) != 0)
				names.Add(StringLookup.GetString(20938));
			return names.ToArray();
		}

		/// <summary>
		/// The compression that starts right after key exchange, when compression is enabled; the
		/// no-compression method is not listed.
		/// </summary>
		public string[] GetCompressionNames()
		{
			if (compressionEnabled)
				return new string[] { StringLookup.GetString(20768) };
			return new string[0];
		}

		/// <summary>
		/// Whether the server needs the old single-size group exchange request; always false, so the
		/// current request is used.
		/// </summary>
		internal bool ShouldApplyServerWorkaround(string serverVersion, SshServerInfo serverInfo)
		{
			return false;
		}

		/// <summary>
		/// The first name the server accepts under which the key can sign, or null when there is none.
		/// </summary>
		public string GetSignatureAlgorithmName(SshPrivateKey privateKey, string[] serverHostKeyAlgorithms)
		{
			string[] candidates;
			switch (privateKey.KeyAlgorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					candidates = new string[] { StringLookup.GetString(22346), StringLookup.GetString(22359), StringLookup.GetString(22367) };
					break;
				case SshHostKeyAlgorithm.DSS:
					candidates = new string[] { StringLookup.GetString(22374) };
					break;
				case SshHostKeyAlgorithm.ED25519:
					candidates = new string[] { StringLookup.GetString(22495) };
					break;
				case SshHostKeyAlgorithm.ECDsaNistP256:
					candidates = new string[] { StringLookup.GetString(22483) };
					break;
				case SshHostKeyAlgorithm.ECDsaNistP384:
					candidates = new string[] { StringLookup.GetString(22527) };
					break;
				case SshHostKeyAlgorithm.ECDsaNistP521:
					candidates = new string[] { StringLookup.GetString(22507) };
					break;
				default:
					return null;
			}
			// A server that sent no list accepts the plain name of the key type.
			if (serverHostKeyAlgorithms == null)
				return candidates[candidates.Length - 1];
			foreach (string name in candidates)
			{
				if (Array.IndexOf(serverHostKeyAlgorithms, name) >= 0)
					return name;
			}
			return null;
		}

		/// <summary>
		/// The largest packet to send to a server with the given identification line.
		/// </summary>
		public int GetMaxPacketSizeFor(string serverVersion)
		{
			return 32768;
		}

		public static string[] GetAllKeyExchangeNames()
		{
			return (string[])KeyExchangeNames.Clone();
		}

		public static string[] GetAllHostKeyNames()
		{
			return (string[])HostKeyNames.Clone();
		}

		public static string[] GetAllEncryptionNames()
		{
			return (string[])EncryptionNames.Clone();
		}

		public static string[] GetAllMacNames()
		{
			return (string[])MacNames.Clone();
		}

		public static bool IsKnownMacName(string name)
		{
			return Array.IndexOf(MacNames, name) >= 0;
		}

		public static bool IsKnownKeyExchangeName(string name)
		{
			return Array.IndexOf(KeyExchangeNames, name) >= 0;
		}
	}
}
