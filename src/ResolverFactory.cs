/*
 * Builds a NameResolver from the given factories, passing them through unchanged.
 */
using System;
using System.Collections.Generic;

internal static class ResolverFactory
{
	public static NameResolver<T0> CreateResolver<T0>(IEnumerable<Func<string, Func<string, T0>>> factories)
	{
		return new NameResolver<T0>(factories);
	}
}
