using System;
using System.Text;

namespace Rebex.Net
{
	/// <summary>
	/// Proxy settings, and the factory of sockets that connect through them. ProxyConnectorBase
	/// copies these settings into the connector that does the work.
	/// </summary>
	internal class Proxy : ISocketFactory
	{
		private ProxyType _proxyType;
		private ProxyAuthentication _authenticationMethod;
		private string _httpUserAgent;
		private string _host;
		private int _port;
		private string _userName;
		private string _password;
		private string _domain;
		private Encoding _encoding;
		private int _sendRetryTimeout;
		private PortRange _localPortRange;
		private ILogWriter _logWriter;
		private string[] _bypassList;
		private int? _sendBufferSize;
		private int? _receiveBufferSize;

		/// <summary>
		/// No proxy (a direct connection), the default text encoding and any local port.
		/// </summary>
		public Proxy()
		{
			_proxyType = ProxyType.None;
			_encoding = TextEncodings.DefaultEncoding;
			_localPortRange = PortRange.Any;
		}

		public ProxyType ProxyType
		{
			get { return _proxyType; }
			set { _proxyType = value; }
		}

		public ProxyAuthentication AuthenticationMethod
		{
			get { return _authenticationMethod; }
			set { _authenticationMethod = value; }
		}

		public string HttpUserAgent
		{
			get { return _httpUserAgent; }
			set { _httpUserAgent = value; }
		}

		public string Host
		{
			get { return _host; }
			set { _host = value; }
		}

		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		public string UserName
		{
			get { return _userName; }
			set { _userName = value; }
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public string Domain
		{
			get { return _domain; }
			set { _domain = value; }
		}

		public Encoding Encoding
		{
			get { return _encoding; }
			set { _encoding = value; }
		}

		/// <summary>
		/// Milliseconds a partial send is retried; zero or less means the socket timeout is used.
		/// </summary>
		public int SendRetryTimeout
		{
			get { return _sendRetryTimeout; }
			set { _sendRetryTimeout = value; }
		}

		public PortRange LocalPortRange
		{
			get { return _localPortRange; }
			set { _localPortRange = value; }
		}

		public ILogWriter LogWriter
		{
			get { return _logWriter; }
			set { _logWriter = value; }
		}

		/// <summary>
		/// Hosts reached directly, without the proxy. An entry is a host name or address, or
		/// host:port to bypass one port only.
		/// </summary>
		public string[] BypassList
		{
			get { return _bypassList; }
			set { _bypassList = value; }
		}

		/// <summary>
		/// Size of the socket send buffer; null leaves the system default.
		/// </summary>
		public int? SendBufferSize
		{
			get { return _sendBufferSize; }
			set { _sendBufferSize = value; }
		}

		/// <summary>
		/// Size of the socket receive buffer; null leaves the system default.
		/// </summary>
		public int? ReceiveBufferSize
		{
			get { return _receiveBufferSize; }
			set { _receiveBufferSize = value; }
		}

		/// <summary>
		/// A shallow copy: the bypass list array and the log writer are shared.
		/// </summary>
		public Proxy Clone()
		{
			return (Proxy)MemberwiseClone();
		}

		/// <summary>
		/// Whether a connection to the host and port goes directly rather than through the proxy.
		/// Host names are compared without regard to case.
		/// </summary>
		public bool IsBypassed(string host, int port)
		{
			string[] list = _bypassList;
			if (list == null || host == null)
				return false;

			string hostAndPort = host + ":" + port;
			for (int i = 0; i < list.Length; i++)
			{
				string entry = list[i];
				if (string.Equals(entry, host, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(entry, hostAndPort, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the name of the proxy type for the log.
		/// </summary>
		public static string GetProxyTypeString(ProxyType proxyType)
		{
			return proxyType.ToString();
		}

		/// <summary>
		/// Creates a socket that connects through this proxy with a copy of its settings.
		/// </summary>
		public ISocket CreateSocket()
		{
			return new ProxiedSocket(this);
		}
	}
}
