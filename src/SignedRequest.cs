/*
 * Holds a ClientHello together with the tickets issued for it, rejecting null for either one; both
 * are set only by the constructor.
 */
using System;
using System.Collections.Generic;

internal class SignedRequest
{
	public SignedRequest(ClientHelloMessage credentials, IEnumerable<IssuedTicket> items)
	{
		if (credentials == null)
			throw new ArgumentNullException(StringLookup.GetString(51683));
		if (items == null)
			throw new ArgumentNullException(StringLookup.GetString(51597));

		Credentials = credentials;
		Items = items;
	}

	public ClientHelloMessage Credentials { get; private set; }

	public IEnumerable<IssuedTicket> Items { get; private set; }
}
