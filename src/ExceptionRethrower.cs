/*
 * Rethrows an exception after trying to keep its stack trace by reflecting on non-public static
 * methods of Exception. The static constructor resolves those methods once, by name. Rethrow calls
 * the preserving method and falls back to the other one when it is missing, fails or returns
 * false.
 */
using System;
using System.Reflection;

[System.Diagnostics.DebuggerStepThroughAttribute]
internal static class ExceptionRethrower
{
    private static readonly MethodInfo preserveStackMethod;
    private static readonly MethodInfo fallbackMethod;

    public static void RethrowPreservingStack(this Exception exception)
    {
        Rethrow(exception);
    }

    [System.Security.SecuritySafeCriticalAttribute]
    private static void Rethrow(Exception exception)
    {
        bool preserved = TryPreserveStack(exception);
        if (!preserved)
        {
            InvokeFallback();
        }
        // All reflection failures are swallowed above, so the original exception is always the one
        // thrown.
        throw exception;
    }

    private static bool TryPreserveStack(Exception exception)
    {
        if (preserveStackMethod != null)
        {
            try
            {
                return (bool)preserveStackMethod.Invoke(null, new object[] { exception });
            }
            catch
            {
            }
        }
        return false;
    }

    private static void InvokeFallback()
    {
        if (fallbackMethod != null)
        {
            try
            {
                fallbackMethod.Invoke(null, null);
            }
            catch
            {
            }
        }
    }

    private static MethodInfo FindMethod(string name, BindingFlags flags)
    {
        try
        {
            // GetMethod throws when the name matches more than one overload; that case, like any
            // other failure, yields null.
            return typeof(Exception).GetMethod(name, flags);
        }
        catch
        {
            return null;
        }
    }

    static ExceptionRethrower()
    {
        MethodInfo preserve = FindMethod(StringLookup.GetString(127154), BindingFlags.NonPublic | BindingFlags.Static);
        preserveStackMethod = preserve;
        MethodInfo fallback = FindMethod(StringLookup.GetString(127320), BindingFlags.NonPublic | BindingFlags.Static);
        if (fallback == null)
        {
            // The second name is tried only when the first lookup finds nothing.
            fallback = FindMethod(StringLookup.GetString(127352), BindingFlags.NonPublic | BindingFlags.Static);
        }
        fallbackMethod = fallback;
    }
}
