/*
 * Reflection helpers that check their arguments through CoreUtilities.ThrowIfNull and then defer
 * to Delegate.CreateDelegate or Type.GetConstructor.
 */
using System;
using System.Reflection;

/// <summary>
/// Reflection helper methods.
/// </summary>
internal static class MethodInfoExtensions {
    public static Delegate CreateDelegate(this MethodInfo method, Type delegateType) {
        CoreUtilities.ThrowIfNull(method, StringLookup.GetString(130391));
        CoreUtilities.ThrowIfNull(delegateType, StringLookup.GetString(130380));

        return Delegate.CreateDelegate(delegateType, method);
    }

    /// <summary>
    /// Binds the delegate to target, which becomes the instance for an instance method;
    /// Delegate.CreateDelegate throws when the signatures don't match.
    /// </summary>
    public static Delegate CreateDelegateForTarget(this MethodInfo method, Type delegateType, object target) {
        CoreUtilities.ThrowIfNull(method, StringLookup.GetString(130391));
        CoreUtilities.ThrowIfNull(delegateType, StringLookup.GetString(130380));

        return Delegate.CreateDelegate(delegateType, target, method);
    }

    /// <summary>
    /// Returns the public parameterless constructor of the type, or null.
    /// </summary>
    public static ConstructorInfo GetDefaultConstructor(this Type type) {
        CoreUtilities.ThrowIfNull(type, StringLookup.GetString(16862));

        // Type.EmptyTypes selects the parameterless overload; GetConstructor searches only public
        // instance constructors, so a type with only a non-public one yields null.
        return type.GetConstructor(Type.EmptyTypes);
    }
}
