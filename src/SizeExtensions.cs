/*
 * Tests bit flags on TlsSettings and sums the encoded size of certificate entries.
 */
using System.Linq;
using System.Collections.Generic;

internal static class SizeExtensions
{
    public static bool HasFlag(this TlsSettings settings, ConfigHandler flag)
    {
        if (settings == null)
            throw new System.ArgumentNullException("messageHdr");

        // True only when every bit of flag is set; a zero flag always passes.
        if ((settings.ConfigHandler & flag) == flag)
            return true;

        return false;
    }

    public static int TotalSize(this IEnumerable<CertificateEntry> entries)
    {
        if (entries == null)
            throw new System.ArgumentNullException("filters");

        return entries.Aggregate(0, (total, entry) =>
        {
            var name = entry.SelectBytes();
            // Each entry adds 3 + name bytes + sizeof(ushort) + extension length. For example, 100
            // name bytes and 4 extension bytes give 109, and an empty sequence gives 0.
            total += 3 + name.Count + sizeof(ushort) + entry.GetExtensionsLength();
            return total;
        });
    }
}
