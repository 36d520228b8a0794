/*
 * Derives a key from the base secret using the Finished label, an empty context and the
 * algorithm's digest length, then returns the HMAC of the transcript hash under that key.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Rebex.Security.Cryptography;

internal static class DigestHelper
{
	public static Segment<byte> ComputeDigest(HashResolver hashResolver, IRecordProtector secretDeriver, Secret baseSecret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
	{
		Secret finishedKey;
		Segment<byte> result;
		using (HashComputer2 keyHash = hashResolver.CreateHashComputer(algorithm))
		{
			finishedKey = secretDeriver.ExpandLabel(new EncryptionContext(baseSecret, Tls13Constants.Finished, new ValidatedBytes((Segment<byte>)TlsConstants.EmptyBytes), (int)HashBufferCache.ToDigest(algorithm), keyHash));
			// The HMAC runs on its own computer, switched to ChannelMode.Hmac and keyed with the
			// derived key, so the computer passed to ExpandLabel is left as it was.
			using (HashComputer2 hashingAlgorithm = hashResolver.CreateHashComputer(algorithm))
			{
				hashingAlgorithm.State = ChannelMode.Hmac;
				hashingAlgorithm.SetKey(finishedKey.Bytes.ToArray());
				byte[] hash = hashingAlgorithm.ComputeHash(transcriptHash.Hash.ToArray());
				result = (Segment<byte>)hash;
			}
		}
		return result;
	}
}
