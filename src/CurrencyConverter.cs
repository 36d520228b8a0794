/*
 * Thin static wrappers that pass OLE Automation currency and date conversions straight to the
 * matching decimal and DateTime methods, adding no checks of their own.
 */
using System;

/// <summary>
/// Helper methods for various type conversions.
/// </summary>
internal static class CurrencyConverter {
    public static decimal FromOACurrency(long value) {
        return decimal.FromOACurrency(value);
    }

    public static DateTime FromOADate(double value) {
        return DateTime.FromOADate(value);
    }

    public static long ToOACurrency(decimal value) {
        return decimal.ToOACurrency(value);
    }

    public static double ToOADate(DateTime value) {
        return value.ToOADate();
    }
}
