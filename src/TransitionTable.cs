/*
 * Decides whether a handshake may move from one entry kind to another by looking the pair up in a
 * fixed table of allowed next kinds. The entry overload rejects nulls and then compares the
 * entries' Key values.
 */
using System;
using System.Collections.Generic;

internal class TransitionTable : IEntryComparer
{
	/// <summary>
	/// None and Aborted allow no next kind, and ClientHello and Established may follow themselves.
	/// Every kind except None and Aborted may go to Aborted.
	/// </summary>
	private static readonly Dictionary<EntryKind, List<EntryKind>> transformations = new Dictionary<EntryKind, List<EntryKind>>
	{
		{ EntryKind.None, new List<EntryKind>{ } },
		{ EntryKind.Aborted, new List<EntryKind>{ } },
		{ EntryKind.Start, new List<EntryKind>{ EntryKind.ClientHello, EntryKind.Aborted } },
		{ EntryKind.ClientHello, new List<EntryKind>{ EntryKind.ServerHello, EntryKind.ClientHello, EntryKind.Aborted } },
		{ EntryKind.ServerHello, new List<EntryKind>{ EntryKind.Certificate, EntryKind.Finished, EntryKind.Aborted } },
		{ EntryKind.Certificate, new List<EntryKind>{ EntryKind.CertificateRequest, EntryKind.CertificateVerify, EntryKind.Aborted } },
		{ EntryKind.CertificateRequest, new List<EntryKind>{ EntryKind.CertificateVerify, EntryKind.Aborted } },
		{ EntryKind.CertificateVerify, new List<EntryKind>{ EntryKind.Finished, EntryKind.Aborted } },
		{ EntryKind.Finished, new List<EntryKind>{ EntryKind.Established, EntryKind.Aborted } },
		{ EntryKind.Established, new List<EntryKind>{ EntryKind.Established, EntryKind.Aborted } },
	};

	public bool IsAllowed(EntryKind currentKind, EntryKind nextKind)
	{
		List<EntryKind> nextKinds;
		// Kinds missing from the table yield false. For example, (ServerHello, Finished) is true,
		// while (Certificate, Finished) is false because Certificate must go through
		// CertificateRequest or CertificateVerify.
		return transformations.TryGetValue(currentKind, out nextKinds) && nextKinds.Contains(nextKind);
	}

	public bool IsAllowed(IStreamEntry currentEntry, IStreamEntry nextEntry)
	{
		if (currentEntry == null) throw new ArgumentNullException(StringLookup.GetString(51637));
		if (nextEntry == null) throw new ArgumentNullException(StringLookup.GetString(51628));

		return IsAllowed(currentEntry.Key, nextEntry.Key);
	}
}
