/*
 * Lays out a user name, domain and password, each with its character count, plus a flag word for
 * native interop, with each string marshaled as a wide-character pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

#region Struct definitions

internal struct AuthIdentity
{
    [MarshalAs(UnmanagedType.LPWStr)]
    internal string User;
    internal int UserLength;
    [MarshalAs(UnmanagedType.LPWStr)]
    internal string Domain;
    internal int DomainLength;
    [MarshalAs(UnmanagedType.LPWStr)]
    internal string Password;
    internal int PasswordLength;
    internal int Flags;

    internal AuthIdentity(string user, string password, string domain)
    {
        User = user;
        // Each length is string.Length, a count of UTF-16 characters rather than bytes, and a null
        // string gives 0.
        UserLength = user == null ? 0 : user.Length;
        Password = password;
        PasswordLength = password == null ? 0 : password.Length;
        Domain = domain;
        DomainLength = domain == null ? 0 : domain.Length;
        Flags = 2;
    }
}
#endregion
