/// <summary>
/// Returns value.ToString(), or the literal text "null" for a null reference.
/// </summary>
internal static class ObjectExtensions
{
    public static string ToStringOrDefault(this object value)
    {
        if (value != null)
            return value.ToString();
        return "null";
    }
}
