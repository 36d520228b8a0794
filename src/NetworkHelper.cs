/*
 * Helpers for socket error codes, host names, DNS lookups, literal address parsing and URI ports,
 * used by the socket and proxy code. All error-message methods funnel into FormatErrorMessage.
 * Every DNS call first passes the name through ToAsciiHostName. A lookup result may then be
 * rewritten by NormalizeLocalHostEntry. ParseEndPoint is the shared literal-address parser that
 * IsValidHostName, SocketWrapper.Connect and ProxyResolver.ResolveAddresses try before DNS, and
 * SelectEndPoint then prefers IPv4 results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

internal static class NetworkHelper
{
    /// <summary>
    /// Socket error codes compared against or raised by callers; SocketWrapper.Connect throws
    /// OperationAborted when Close interrupts a connect.
    /// </summary>
    public const int OperationAborted = 995;
    public const int Interrupted = 10004;
    public const int NotASocket = 10038;
    public const int ConnectionAborted = 10053;
    public const int ConnectionReset = 10054;
    public const int ShutdownNotAllowed = 10058;
    public const int TimedOut = 10060;
    /// <summary>
    /// Delegate over EndGetHostEntry; it only accepts results from BeginGetHostEntry, whose async
    /// state it reads as the host name.
    /// </summary>
    public static Func<IAsyncResult, IPHostEntry> EndGetHostEntryCallback = new Func<IAsyncResult, IPHostEntry>(NetworkHelper.EndGetHostEntry);

    public static int ErrorCode(this SocketException exception)
    {
        return exception.ErrorCode;
    }

    /// <summary>
    /// True only for codes 10050 through 10054, a range that includes ConnectionAborted and
    /// ConnectionReset; TimedOut and all other codes give false.
    /// </summary>
    public static bool IsNetworkError(this SocketException exception)
    {
        int errorCode = NetworkHelper.ErrorCode(exception);
        switch (errorCode)
        {
            case 10050:
            case 10051:
            case 10052:
            case 10053:
            case 10054:
                {
                    return true;
                }
        }
        return false;
    }

    public static string GetErrorMessage(this SocketException exception)
    {
        int errorCode = NetworkHelper.ErrorCode(exception);
        return NetworkHelper.GetErrorMessage(errorCode);
    }

    public static string GetErrorMessage(int errorCode)
    {
        return NetworkHelper.FormatErrorMessage(errorCode, null);
    }

    /// <summary>
    /// Fourteen known codes each return a fixed looked-up string and ignore message. Any other code
    /// returns message when it is not null, else a looked-up format string filled with the code, so
    /// 12345 with a null message gives that text containing 12345.
    /// </summary>
    public static string FormatErrorMessage(int errorCode, string message)
    {
        switch (errorCode)
        {
            case 10040:
                return StringLookup.GetString(31720);
            case 10050:
                return StringLookup.GetString(31638);
            case 10051:
                return StringLookup.GetString(31655);
            case 10052:
                return StringLookup.GetString(17515);
            case 10053:
                return StringLookup.GetString(17656);
            case 10054:
                return StringLookup.GetString(17553);
            case 10057:
                return StringLookup.GetString(17746);
            case 10060:
                return StringLookup.GetString(17724);
            case 10061:
                return StringLookup.GetString(17987);
            case 10064:
                return StringLookup.GetString(17975);
            case 10065:
                return StringLookup.GetString(18166);
            case 10109:
                return StringLookup.GetString(18109);
            case 11001:
                return StringLookup.GetString(18266);
            case 11004:
                return StringLookup.GetString(18243);
        }
        return message ?? StringUtilities.Format(StringLookup.GetString(18233), new object[]
        {
            errorCode
        });
    }

    public static string GetHostName()
    {
        return Dns.GetHostName();
    }

    /// <summary>
    /// Returns the DNS host name, on Windows NT qualified with the IP domain name, lowercased with
    /// the invariant culture.
    /// </summary>
    public static string GetFullHostName()
    {
        string hostName;
        try
        {
            hostName = Dns.GetHostName();
            // An empty name returns a looked-up fallback at once, skipping the lowercasing;
            // NormalizeLocalHostEntry compares against this same string.
            if (string.IsNullOrEmpty(hostName))
            {
                return StringLookup.GetString(18399);
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                IPGlobalProperties ipglobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                if (ipglobalProperties != null)
                {
                    string domainName = ipglobalProperties.DomainName;
                    if (!string.IsNullOrEmpty(domainName))
                    {
                        // The domain is added only when the name does not already contain it, so
                        // "pc" with domain "corp" becomes "pc", a separator, then "corp", while
                        // "pc.corp" stays as is.
                        if (!hostName.Contains(domainName))
                        {
                            hostName = hostName + StringLookup.GetString(18389) + domainName;
                        }
                    }
                }
            }
        }
        catch (SecurityException)
        {
            hostName = Environment.MachineName;
        }
        return hostName.ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Decodes Base64 into UTF-8 text and returns it unchanged; statusMessage is chosen from a
    /// numeric status found in that text.
    /// </summary>
    public static string ParseJsonResponse(string encodedResponse, out string statusMessage)
    {
        string decoded;
        try
        {
            byte[] bytes = Convert.FromBase64String(encodedResponse);
            decoded = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }
        catch
        {
            statusMessage = StringLookup.GetString(18387);
            return null;
        }
        int status = 0;
        // Only this flattened copy is searched: braces, double quotes and tabs become spaces and
        // one looked-up substring is removed.
        string text = decoded.Replace('{', ' ').Replace('}', ' ').Replace('"', ' ').Replace('\t', ' ').Replace(StringLookup.GetString(28892), "");
        string value = StringLookup.GetString(18427);
        // The value after the looked-up key runs to the next comma, or to the end when no comma
        // follows; a missing key or unparseable value leaves status at 0.
        int start = text.IndexOf(value);
        if (start >= 0)
        {
            start += value.Length;
            int end = text.IndexOf(',', start);
            if (end < 0)
            {
                end = text.Length;
            }
            value = text.Substring(start, end - start);
            if (!CoreUtilities.TryParseInt(value, out status))
            {
                status = 0;
            }
        }
        // Status 0 means none found; 400 and 401 have their own messages, and any other number,
        // e.g. 403, is placed between a looked-up prefix and suffix.
        switch (status)
        {
            case 0:
                statusMessage = StringLookup.GetString(18419);
                break;
            case 400:
                statusMessage = StringLookup.GetString(18324);
                break;
            case 401:
                statusMessage = StringLookup.GetString(18347);
                break;
            default:
                statusMessage = StringLookup.GetString(16464) + status + StringLookup.GetString(16496);
                break;
        }
        return decoded;
    }

    /// <summary>
    /// Once any character above U+0080 is seen, IdnMapping.GetAscii converts the whole name;
    /// otherwise the same string is returned.
    /// </summary>
    internal static string ToAsciiHostName(string hostName)
    {
        for (int i = 0; i < hostName.Length; i++)
        {
            char c = hostName[i];
            if (c > '\u0080')
            {
                return new IdnMapping().GetAscii(hostName);
            }
        }
        return hostName;
    }

    public static IPHostEntry GetHostEntry(string hostName)
    {
        string asciiHostName = NetworkHelper.ToAsciiHostName(hostName);
        IPHostEntry hostEntry = Dns.GetHostEntry(asciiHostName);
        return NetworkHelper.NormalizeLocalHostEntry(hostEntry, asciiHostName);
    }

    /// <summary>
    /// The converted name is passed as the async state because EndGetHostEntry casts AsyncState
    /// back to a string for NormalizeLocalHostEntry.
    /// </summary>
    public static IAsyncResult BeginGetHostEntry(string hostName, AsyncCallback callback)
    {
        hostName = NetworkHelper.ToAsciiHostName(hostName);
        return Dns.BeginGetHostEntry(hostName, callback, hostName);
    }

    public static IPHostEntry EndGetHostEntry(IAsyncResult asyncResult)
    {
        IPHostEntry iPHostEntry = Dns.EndGetHostEntry(asyncResult);
        string asciiHostName = (string)asyncResult.AsyncState;
        return NetworkHelper.NormalizeLocalHostEntry(iPHostEntry, asciiHostName);
    }

    /// <summary>
    /// Leaves hostEntry untouched unless the name equals the looked-up local name and
    /// CoreUtilities.IsEmbeddedHost is set. Then IPv4 results are replaced by one
    /// IPAddress.Loopback and IPv6 results by one IPv6Loopback, in the order each family first
    /// appears; other families are dropped.
    /// </summary>
    private static IPHostEntry NormalizeLocalHostEntry(IPHostEntry hostEntry, string hostName)
    {
        bool isLocalHost = hostName == StringLookup.GetString(18399);
        if (!isLocalHost)
        {
            return hostEntry;
        }
        if (!CoreUtilities.IsEmbeddedHost)
        {
            return hostEntry;
        }
        bool ipv4Added = false;
        bool ipv6Added = false;
        IPHostEntry iPHostEntry = new IPHostEntry();
        List<IPAddress> list = new List<IPAddress>();
        // Example: IPv6, IPv4, IPv4 becomes IPv6Loopback, Loopback; a list with neither family
        // yields an empty address list.
        for (int i = 0; i < hostEntry.AddressList.Length; i++)
        {
            switch (hostEntry.AddressList[i].AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    if (ipv4Added)
                    {
                        continue;
                    }
                    list.Add(IPAddress.Loopback);
                    ipv4Added = true;
                    continue;
                case AddressFamily.InterNetworkV6:
                    break;
                default:
                    continue;
            }
            if (!ipv6Added)
            {
                list.Add(IPAddress.IPv6Loopback);
                ipv6Added = true;
            }
        }
        iPHostEntry.AddressList = list.ToArray();
        iPHostEntry.Aliases = new string[0];
        iPHostEntry.HostName = Environment.MachineName;
        return iPHostEntry;
    }

    /// <summary>
    /// Returns an endpoint for a literal address, or null when the text is not a literal this
    /// accepts; no DNS lookup is made.
    /// </summary>
    public static IPEndPoint ParseEndPoint(string address, int port)
    {
        if (address == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(29684));
        }
        // Text containing the separator that TryCreateUri puts before the port must parse entirely
        // as an IPv6 address; IPv4 results and parse failures give null.
        int index = address.IndexOf(StringLookup.GetString(29297));
        if (index >= 0)
        {
            IPAddress iPAddress;
            bool parsed = IPAddress.TryParse(address, out iPAddress);
            if (!parsed)
            {
                return null;
            }
            if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return null;
            }
            return new IPEndPoint(iPAddress, port);
        }
        // Otherwise a looked-up pattern must match with exactly four capture groups, and any part
        // above 255 rejects the address.
        Regex regex = new Regex(StringLookup.GetString(16493));
        Match match = regex.Match(address);
        if (!match.Success || match.Groups.Count != 5)
        {
            return null;
        }
        uint value = 0u;
        for (int j = 0; j < 4; j++)
        {
            uint part = uint.Parse(match.Groups[j + 1].Value);
            if (part > 255u)
            {
                return null;
            }
            value |= part << 8 * j;
        }
        return new IPEndPoint((long)((ulong)value), port);
    }

    /// <summary>
    /// First IPv4 address wins; the first IPv6 one is used only when no IPv4 exists. A null list,
    /// or one with neither family, throws.
    /// </summary>
    public static IPEndPoint SelectEndPoint(IPHostEntry hostEntry, int port)
    {
        IPAddress[] addressList = hostEntry.AddressList;
        if (addressList == null)
        {
            throw new InvalidOperationException(StringLookup.GetString(16430));
        }
        for (int i = 0; i < hostEntry.AddressList.Length; i++)
        {
            IPAddress address = hostEntry.AddressList[i];
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return new IPEndPoint(address, port);
            }
        }
        int j = 0;
        while (j < hostEntry.AddressList.Length)
        {
            IPAddress address = hostEntry.AddressList[j];
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return new IPEndPoint(address, port);
            }
            j++;
        }
        throw new InvalidOperationException(StringLookup.GetString(16430));
    }

    /// <summary>
    /// Null throws and empty returns false. Digits and dots alone must parse as IPv4 through
    /// ParseEndPoint; a colon or percent sign met before any dot or non-hex letter sends the whole
    /// string to ParseEndPoint; other names of letters, digits, dots, hyphens, underscores and
    /// codes above 128 pass.
    /// </summary>
    public static bool IsValidHostName(string hostName)
    {
        if (hostName == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(29684));
        }
        if (hostName.Length == 0)
        {
            return false;
        }
        bool digitsAndDotsOnly = true;
        bool possibleIPv6 = true;
        int index = 0;
        while (index < hostName.Length)
        {
            int c = (int)hostName[index];
            // Digits (48 to 57) change no flag; a dot (46) rules out IPv6, hex letters a-f and A-F
            // rule out the all-digit form, and other letters, hyphen (45), underscore (95) and
            // codes above 128 rule out both.
            if (c < 48 || c > 57)
            {
                if (c == 46)
                {
                    possibleIPv6 = false;
                }
                else if ((c >= 97 && c <= 102) || (c >= 65 && c <= 70))
                {
                    digitsAndDotsOnly = false;
                }
                else if ((c >= 103 && c <= 122) || (c >= 71 && c <= 90) || c > 128 || c == 45 || c == 95)
                {
                    digitsAndDotsOnly = false;
                    possibleIPv6 = false;
                }
                else
                {
                    // Colon (58) and percent (37) end the scan: "fe80::1" reaches the colon still
                    // possibly IPv6 and is parsed, "a.b:1" has seen a dot and fails. Any other
                    // character, such as a space, returns false.
                    if (c == 58 || c == 37)
                    {
                        if (!possibleIPv6)
                        {
                            return false;
                        }
                        return NetworkHelper.ParseEndPoint(hostName, 0) != null;
                    }
                    return false;
                }
            }
            index++;
        }
        if (digitsAndDotsOnly)
        {
            return NetworkHelper.ParseEndPoint(hostName, 0) != null;
        }
        // Reached by names like "abc" or "host-1.example", which are accepted without further
        // checks.
        return true;
    }

    /// <summary>
    /// Returns a positive Port as is; otherwise 80 for two looked-up schemes, 443 for two others,
    /// and the original Port value for any other or null scheme.
    /// </summary>
    public static int GetDefaultPort(Uri uri)
    {
        int port = uri.Port;
        if (port > 0)
        {
            return port;
        }
        string scheme = uri.Scheme;
        if (scheme != null)
        {
            if (scheme == StringLookup.GetString(16639) || scheme == StringLookup.GetString(16634))
            {
                return 80;
            }
            if (scheme == StringLookup.GetString(29934) || scheme == StringLookup.GetString(16631))
            {
                return 443;
            }
        }
        return port;
    }

    public static bool TryCreateUri(string uriString, UriKind uriKind, out Uri result)
    {
        bool created = Uri.TryCreate(uriString, uriKind, out result);
        if (!created)
        {
            return created;
        }
        // A successful parse that is relative or has a port is returned as it is. A URI without a port is rebuilt
        // with an explicit 80 or 443 for the two recognised schemes. Any other scheme fails and
        // sets result to null.
        if (!result.IsAbsoluteUri || result.Port >= 0)
        {
            return created;
        }
        // The rebuilt string is scheme, a looked-up separator, authority, the port separator, 80
        // or 443, then PathAndQuery, so any fragment is not carried over; success also requires a
        // positive port after reparsing.
        if (result.Scheme == StringLookup.GetString(16634) || result.Scheme == StringLookup.GetString(16631))
        {
            StringBuilder builder = new StringBuilder(result.Scheme + StringLookup.GetString(16627));
            builder.Append(result.Authority + StringLookup.GetString(29297));
            StringBuilderExtensions.AppendValue(builder, result.Scheme == StringLookup.GetString(16634) ? 80 : 443);
            builder.Append(result.PathAndQuery);
            created = Uri.TryCreate(builder.ToString(), uriKind, out result);
            created &= (result.Port > 0);
        }
        else
        {
            result = null;
            return false;
        }
        return created;
    }

    /// <summary>
    /// Same port completion for a reference resolved against baseUri; the resolved result has no
    /// IsAbsoluteUri test and is reparsed as UriKind.Absolute.
    /// </summary>
    public static bool TryCreateUri(Uri baseUri, string relativeUri, out Uri result)
    {
        bool created = Uri.TryCreate(baseUri, relativeUri, out result);
        if (!created)
        {
            return created;
        }
        if (result.Port >= 0)
        {
            return created;
        }
        if (result.Scheme == StringLookup.GetString(16634) || result.Scheme == StringLookup.GetString(16631))
        {
            StringBuilder builder = new StringBuilder(result.Scheme + StringLookup.GetString(16627));
            builder.Append(result.Authority + StringLookup.GetString(29297));
            StringBuilderExtensions.AppendValue(builder, result.Scheme == StringLookup.GetString(16634) ? 80 : 443);
            builder.Append(result.PathAndQuery);
            created = Uri.TryCreate(builder.ToString(), UriKind.Absolute, out result);
            created &= (result.Port > 0);
        }
        else
        {
            result = null;
            return false;
        }
        return created;
    }
}
