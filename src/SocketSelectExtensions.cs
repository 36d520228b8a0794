/*
 * Maps connect flags to a select mode; every value yields SelectRead.
 */
using System.Net.Sockets;

internal static class SocketSelectExtensions
{
    public static SelectMode GetSelectMode(this ConnectFlags flags)
    {
        return SelectMode.SelectRead;
    }
}
