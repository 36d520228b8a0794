/*
 * Flattens KeySizes ranges into the individual sizes they allow, either one range at a time or
 * across a whole collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

internal static class KeySizeExtensions {

	/// <summary>
	/// This is an iterator, so the null check runs only when enumeration starts. Min 128, max 256,
	/// skip 64 yields 128, 192, 256; a skip of zero or less yields only the minimum.
	/// </summary>
	public static IEnumerable<int> EnumerateKeySizes(this KeySizes keySize) {
		if (keySize == null)
			throw new ArgumentNullException(StringLookup.GetString(75572));
		for (int iterator = keySize.MinSize; iterator <= keySize.MaxSize; iterator += keySize.SkipSize) {
			yield return iterator;
			if (keySize.SkipSize <= 0)
				yield break;
		}
	}


	public static IEnumerable<int> EnumerateAllKeySizes(this IEnumerable<KeySizes> keySizes) {
		if (keySizes == null)
			throw new ArgumentNullException(StringLookup.GetString(75527));
		return keySizes.SelectMany(EnumerateKeySizes);
	}
}
