/*
 * Wraps the extensions of one TLS message and answers lookups by type and the total encoded
 * length. In the constructor, per-type lookups (FilterByType) and the total (GetBytesTotal) are
 * each wrapped by a DelegateExtensions helper. HasExtension reuses the per-type lookup. A null
 * segment maps to one shared empty instance that answers without holding any list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#pragma warning disable 1591

/// <summary>
/// Object representing extensions sent within one TLS message.
/// </summary>
internal class ExtensionCollection : IExtensionCollection
{
	private static IExtensionCollection _empty = new EmptyExtensionCollection();

	private readonly Func<ExtensionType, IEnumerable<TlsExtension>> _extensionsByType;

	private readonly Func<int> _totalBytes;

	public ExtensionCollection(Segment<TlsExtension> all)
	{
		Extensions = all;
		_extensionsByType = new Func<ExtensionType, IEnumerable<TlsExtension>>(FilterByType);
		// The wrapped delegate replaces the plain one, so every later GetExtensions and
		// HasExtension call goes through the wrapper.
		_extensionsByType = DelegateExtensions.MemoizeConcurrent(_extensionsByType);
		_totalBytes = new Func<int>(GetBytesTotal);
		_totalBytes = DelegateExtensions.MemoizeOnce(_totalBytes);
	}
	
	public Segment<TlsExtension> Extensions { get; }

	public static IExtensionCollection Empty => _empty;

	public static IExtensionCollection Create(Segment<TlsExtension> all)
	{
		// A null segment yields the shared Empty instance, while an empty but non-null segment
		// still gets a full collection.
		if (!all.IsNull)
		{
			return new ExtensionCollection(all);
		}

		return Empty;
	}

	private class EmptyExtensionCollection : IExtensionCollection
	{
		public Segment<TlsExtension> Extensions => Segment<TlsExtension>.Empty;

		public IEnumerable<TlsExtension> GetExtensions(ExtensionType type)
		{
			return Enumerable.Empty<TlsExtension>();
		}

		public int GetExtensionsLength()
		{
			return 0;
		}

		public bool HasExtension(ExtensionType type)
		{
			return false;
		}
	}

	public IEnumerable<TlsExtension> GetExtensions(ExtensionType type)
	{
		return _extensionsByType(type);
	}

	/// <summary>
	/// The summed encoded length of all extensions.
	/// </summary>
	public int GetExtensionsLength()
	{
		return _totalBytes();
	}

	public bool HasExtension(ExtensionType type)
	{
		return GetExtensions(type).Any();
	}

	public IEnumerable<TlsExtension> FilterByType(ExtensionType type)
	{
		// ToArray materializes the result, so whatever the wrapper keeps is a fixed array rather
		// than a query re-run over Extensions.
		return Extensions.Where(e => e.ExtensionType == type).ToArray();
	}

	private int GetBytesTotal()
	{
		// Sums GetLength of each extension: lengths 8 and 16 give 24, and an empty segment gives
		// 0.
		return Extensions.Aggregate(0, WriteExtension);
	}

	private static int WriteExtension(int a, TlsExtension b)
	{
		return a + b.GetLength();
	}
}
