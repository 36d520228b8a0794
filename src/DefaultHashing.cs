/*
 * Names one HashingAlgorithmId as a compile-time default constant.
 */
using Rebex.Security.Cryptography;

internal static class DefaultHashing
{
	public const HashingAlgorithmId DefaultHashAlgorithm = (HashingAlgorithmId)9;
}
