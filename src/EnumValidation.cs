/// <summary>
/// Checks enum arguments against fixed sets of accepted integer values. When a value falls outside
/// a set, it throws an out-of-range argument exception built by ExceptionFactory from the parameter
/// name and the offending value. Each validator switches on the underlying int, so values cast from
/// arbitrary integers are caught, not just named members. FirstNonDefault substitutes a fallback
/// for the zero value of an enum type.
/// </summary>
internal static class EnumValidation
{
    public static T FirstNonDefault<T>(T value, T fallback) where T : struct
    {
        // The struct constraint admits any value type, so the enum requirement is checked at
        // runtime and a non-enum T throws ArgumentException.
        if (!typeof(T).IsEnum)
        {
            throw new System.ArgumentException(StringLookup.GetString(127167), StringLookup.GetString(26928));
        }
        // Both sides are boxed and compared with Equals. An enum's default is its zero value, so 0
        // returns the fallback while 3 returns itself.
        if (value.Equals((object)default(T)))
        {
            return fallback;
        }
        return value;
    }

    public static void ValidateConnectionState(ConnectionState value, string paramName)
    {
        switch ((int)value)
        {
            // The accepted set has a gap: 0, 1, 2 and 5 pass, while 3 and 4 throw.
            case 0:
            case 1:
            case 2:
            case 5:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateLogLevel(ItemInfo2 value, string paramName)
    {
        switch ((int)value)
        {
            case 0:
            case 1:
            case 2:
            case 3:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateSortOrder(Result value, string paramName)
    {
        switch ((int)value)
        {
            case 0:
            case 1:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateWeekday(Mode value, string paramName)
    {
        switch ((int)value)
        {
            case 0:
            case 1:
            case 2:
            case 3:
            case 4:
            case 5:
            case 6:
            case 7:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateParseMode(Level2 value, string paramName)
    {
        switch ((int)value)
        {
            case 0:
            case 1:
            case 2:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateDirection(Direction value, string paramName)
    {
        switch ((int)value)
        {
            case 0:
            case 1:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateVisibility(Phase value, string paramName)
    {
        switch ((int)value)
        {
            case 0:
            case 1:
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }

    public static void ValidateAccessFlags(Options value, string paramName)
    {
        // Checks bits rather than a list: any bit above the lowest three is rejected, so 5 (binary
        // 101) passes while 8, or any negative value, throws.
        if (((int)value & ~7) != 0)
        {
            throw ExceptionFactory.ArgumentOutOfRange(paramName, (object)value, StringLookup.GetString(48697));
        }
    }
}
