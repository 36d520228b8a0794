/*
 * Builds the ProviderInfo for the Sftp feature at release stage, taking its text fields from
 * StringLookup and passing a fixed number.
 */
using System.Net.Sockets;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
internal static class ConnectionDefaults {
    public static ProviderInfo CreateDefaultInfo() {
        return new ProviderInfo(Feature.Sftp, StringLookup.GetString(130525), 7356, StringLookup.GetString(45246), StringLookup.GetString(45238), Stage.Release);
    }
}
