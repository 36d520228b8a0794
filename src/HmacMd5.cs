/*
 * Computes HMAC-MD5 with a fixed secret: keys over the 64-byte block are replaced by their MD5
 * digest, the inner hash covers key XOR 0x36 plus the message, and the outer hash key XOR 0x5C
 * plus the inner digest.
 */
#region Using Directives

	using System;
	using System.Text;
	using Rebex.Security.Cryptography;

#endregion

	internal class HmacMd5 {

		readonly byte[] secret;

		public HmacMd5(byte[] secret) {

			if (secret == null)
				throw new ArgumentNullException(StringLookup.GetString(23397));

			if (secret.Length > 64)
				secret = HashComputer2.ComputeHash(HashingAlgorithmId.MD5, secret);

			this.secret = secret;
		}

		public byte[] ComputeHmac(byte[] message) {

			HashComputer2 digest = new HashComputer2(HashingAlgorithmId.MD5);

			var pad1 = new byte[64 + message.Length];
			// Sized for 64 pad bytes followed by the inner digest, taken from the hash's output
			// length.
			var pad2 = new byte[64 + digest.OutputBits / 8];

			for (int i = 0; i < 64; i++) {
				pad1[i] = 0x36;
				pad2[i] = 0x5C;
			}

			for (int i = 0; i < secret.Length; i++) {
				pad1[i] ^= secret[i];
				pad2[i] ^= secret[i];
			}

			message.CopyTo(pad1, 64);
			message = digest.ComputeHash(pad1);

			message.CopyTo(pad2, 64);
			return digest.ComputeHash(pad2);
		}
	}
