using System;

/// <summary>
/// Marks the handshake MAC computer; callers never invoke a member through it.
/// </summary>
internal interface IMacComputer : IDisposable
{
}
