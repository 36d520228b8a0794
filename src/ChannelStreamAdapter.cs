using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Presents an SSH channel as a socket. Made from a session, it opens a direct TCP/IP channel
/// on Connect, so other protocols can be tunnelled through the SSH connection.
/// </summary>
internal class ChannelStreamAdapter : ISocket
{
	private readonly SshSession2 session;

	private ChannelSession channel;

	private EndPoint remoteEndPoint;

	private int timeout = -1;

	public ChannelStreamAdapter(SshSession2 session)
	{
		this.session = session;
	}

	public ChannelStreamAdapter(ChannelSession channel)
	{
		this.channel = channel;
		this.session = channel.Session;
	}

	public int Timeout
	{
		get
		{
			return this.timeout;
		}
		set
		{
			this.timeout = value;
		}
	}

	public bool IsConnected
	{
		get
		{
			ChannelSession current = this.channel;
			return current != null && current.State == ChannelStatus.Open;
		}
	}

	public EndPoint LocalEndPoint => this.session.LocalEndPoint;

	public EndPoint RemoteEndPoint => this.remoteEndPoint ?? this.session.RemoteEndPoint;

	/// <summary>
	/// Read readiness waits for channel data (end of data counts as readable); write readiness
	/// is the channel being open.
	/// </summary>
	public bool Poll(int microseconds, SelectMode mode)
	{
		ChannelSession current = GetChannel();
		switch (mode)
		{
		case SelectMode.SelectRead:
			return current.WaitToRead(microseconds < 0 ? int.MaxValue : microseconds, ConnectFlags.None);
		case SelectMode.SelectWrite:
			return current.State == ChannelStatus.Open;
		default:
			return false;
		}
	}

	public void Connect(EndPoint endPoint)
	{
		IPEndPoint ipEndPoint = endPoint as IPEndPoint;
		if (ipEndPoint != null)
		{
			SetChannel(this.session.OpenDirectChannel(ipEndPoint), endPoint);
			return;
		}
		DnsEndPoint dnsEndPoint = endPoint as DnsEndPoint;
		if (dnsEndPoint != null)
		{
			SetChannel(this.session.OpenTcpChannel(dnsEndPoint.Host, dnsEndPoint.Port), endPoint);
			return;
		}
		throw new NotSupportedException();
	}

	public void Connect(string host, int port)
	{
		SetChannel(this.session.OpenTcpChannel(host, port), new DnsEndPoint(host, port));
	}

	private void SetChannel(ChannelSession opened, EndPoint endPoint)
	{
		if (this.channel != null)
		{
			opened.Close();
			throw new InvalidOperationException();
		}
		this.channel = opened;
		this.remoteEndPoint = endPoint;
	}

	private ChannelSession GetChannel()
	{
		ChannelSession current = this.channel;
		if (current == null)
		{
			throw new InvalidOperationException();
		}
		return current;
	}

	public int Receive(byte[] buffer, int offset, int size, SocketFlags flags)
	{
		return GetChannel().Receive(buffer, offset, size);
	}

	public int Send(byte[] buffer, int offset, int size, SocketFlags flags)
	{
		return GetChannel().Send(buffer, offset, size);
	}

	/// <summary>
	/// Shutting down the send side sends EOF on the channel; the receive side has nothing to
	/// tell the peer.
	/// </summary>
	public void Shutdown(SocketShutdown how)
	{
		if (how != SocketShutdown.Receive)
		{
			GetChannel().SendEofIfOpen();
		}
	}

	public void Close()
	{
		ChannelSession current = this.channel;
		if (current != null)
		{
			current.Close();
		}
	}
}
