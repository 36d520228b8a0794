/*
 * Resolves a name to a function by trying each factory in order, through a memoizing delegate
 * built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class NameResolver<T0>
{
	readonly IEnumerable<Func<string, Func<string, T0>>> factories;
	readonly Func<string, Func<string, T0>> fetch;

	public NameResolver(IEnumerable<Func<string, Func<string, T0>>> factories)
	{
		if(factories == null)
			throw new ArgumentNullException(StringLookup.GetString(75649));
		// Copying to an array enumerates the caller's sequence only once.
		this.factories = factories.ToArray();
		fetch = fetch_inner;
		fetch = DelegateExtensions.MemoizeConcurrent<Func<string, T0>, string>(fetch);
	}

	public Func<string, T0> Resolve(string name)
	{
		return fetch(name);
	}

	private Func<string, T0> fetch_inner(string name)
	{
		// Select is lazy, so factories after the first non-null result are never called; with no
		// match, a function returning default(T0) is used.
		return factories.Select(x => x(name))
						.Where(x => x != null)
						.FirstOrDefault()
			?? (s => default(T0));
	}
}
