/*
 * Carries a deprecated debug event: its type, source, target and an optional byte payload, which
 * is null, a fragment's serialized bytes, or a copy of a range of a caller's buffer.
 */
using System;
using System.ComponentModel;
using Rebex.Net;

[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", false)]
[Browsable(false)]
[EditorBrowsable(EditorBrowsableState.Never)]
internal class TlsDebugEventArgs : EventArgs
{
	private TlsDebugEventType eventType;
	private ProxyType2 source;
	private TlsDebugLevel target;
	private byte[] data;

	public TlsDebugEventType EventType
	{
		get { return eventType; }
	}

	public TlsDebugEventGroup EventGroup
	{
		// The group is the high 16 bits of the event type; for example, 0x00030002 gives group 3.
		get { return (TlsDebugEventGroup)((int)eventType >> 16); }
	}

	public ProxyType2 Source
	{
		get { return source; }
	}

	public TlsDebugLevel Target
	{
		get { return target; }
	}

	public byte[] GetData()
	{
		// Returns the stored array itself without copying, so callers share it with this instance.
		return data;
	}

	public TlsDebugEventArgs(TlsDebugEventType eventType, ProxyType2 source, TlsDebugLevel target)
	{
		this.eventType = eventType;
		this.source = source;
		this.target = target;
		this.data = null;
	}

	internal TlsDebugEventArgs(TlsDebugEventType eventType, ProxyType2 source, TlsDebugLevel target, Fragment fragment)
	{
		this.eventType = eventType;
		this.source = source;
		this.target = target;
		this.data = fragment.ToBytes();
	}

	public TlsDebugEventArgs(TlsDebugEventType eventType, ProxyType2 source, TlsDebugLevel target, byte[] buffer, int offset, int count)
	{
		this.eventType = eventType;
		this.source = source;
		this.target = target;
		// Copies count bytes starting at offset, so later changes to the caller's buffer do not
		// affect the event.
		this.data = new byte[count];
		Array.Copy(buffer, offset, this.data, 0, count);
	}
}
