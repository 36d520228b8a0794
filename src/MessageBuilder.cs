using System;
using System.Collections.Generic;

/// <summary>
/// Turns NewSessionTicket messages into session tickets, and tickets into resumption states.
/// </summary>
internal interface MessageBuilder : IDisposable
{
	SessionTicket Issue(TicketSettings settings, CipherState state, TicketIdentity identity);

	IEnumerable<IssuedTicket> IssueAll(IEnumerable<SessionTicket> tickets, Segment<byte> transcript);
}
