/*
 * Equality comparer for reference types that matches only the same instance and hashes with
 * RuntimeHelpers.GetHashCode, ignoring any Equals or GetHashCode overrides.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Compares for reference.
/// </summary>
internal class ReferenceEqualityComparer<T0> : IEqualityComparer<T0> where T0 : class {
    public static ReferenceEqualityComparer<T0> Instance = new ReferenceEqualityComparer<T0>();

    public bool Equals(T0 x, T0 y) {
        return ReferenceEquals(x, y);
    }

    public int GetHashCode(T0 obj) {
        return RuntimeHelpers.GetHashCode(obj);
    }
}
