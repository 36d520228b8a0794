/*
 * Holds a scheme and four parts, built only through Create, which accepts just three recognised
 * schemes.
 */
using System;
using System.Globalization;

internal class ServerAddress {
    private string m_Scheme;
    private string m_Part2;
    private string m_Part4;
    private string m_Part3;
    private string m_Part1;

    private ServerAddress() {
    }

    public static ServerAddress Create(string scheme, string part1, string part2, string part3, string part4) {
        if (scheme == null)
            throw new ArgumentNullException(StringLookup.GetString(29794));

        ServerAddress address = new ServerAddress();
        // Parts are stored as given, nulls included, with no checks.
        address.m_Part1 = part1;
        address.m_Part2 = part2;
        address.m_Part3 = part3;
        address.m_Part4 = part4;

        // The scheme is lowercased with the invariant culture, so matching ignores case. Each
        // recognised key is replaced by its own canonical string, and anything else throws
        // ArgumentException.
        string key = scheme.ToLower(CultureInfo.InvariantCulture);
        if (key == StringLookup.GetString(29720))
            address.m_Scheme = StringLookup.GetString(29696);
        else if (key == StringLookup.GetString(29715))
            address.m_Scheme = StringLookup.GetString(29755);
        else if (key == StringLookup.GetString(29705))
            address.m_Scheme = StringLookup.GetString(29745);
        else
            throw new ArgumentException(StringLookup.GetString(29736), StringLookup.GetString(29794));

        return address;
    }

    /// <summary>
    /// Index 0 is the scheme and 1 to 4 are the parts; any other index returns null instead of
    /// throwing.
    /// </summary>
    public object GetPart(int index) {
        switch (index) {
        case 0:
            return m_Scheme;
        case 1:
            return m_Part1;
        case 2:
            return m_Part2;
        case 3:
            return m_Part3;
        case 4:
            return m_Part4;
        default:
            return null;
        }
    }
}
