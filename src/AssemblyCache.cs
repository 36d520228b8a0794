/*
 * Loads assemblies by name and keeps them under one lock, so each name is loaded once and returns
 * the same instance afterwards.
 */
using System.Collections.Generic;
using System.Reflection;

static class AssemblyCache
{
	private static Dictionary<string, Assembly> cache = new Dictionary<string, Assembly>();

	public static Assembly LoadAssembly(string name)
	{
		lock (cache)
		{
			Assembly assembly;

			if (cache.TryGetValue(name, out assembly))
				return assembly;
			
			assembly = Assembly.Load(name);
			cache.Add(name, assembly);
			
			return assembly;
		}
	}
}
