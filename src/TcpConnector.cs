/*
 * Opens an outgoing TCP connection for a session once the host approves it, and hands the
 * resulting transport, or null on failure, to a callback. An address that parses as an endpoint is
 * connected directly; otherwise it is resolved asynchronously and the connection starts from the
 * resolution callback. The return value only tells whether the attempt started, and later failures
 * reach the callback as null and are logged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

internal class TcpConnector
{
	public static bool TryConnect(ServerHost host, UserAccount account, ThreadSession session, int eventId, string address, int port, Action<ISshWriter> callback)
	{
		Type callerType = typeof(NullLoader);
		string operation = StringLookup.GetString(122248);
		ProtocolHost protocolHost = host as ProtocolHost;
		// Only protocol hosts are asked; other hosts connect without an approval step.
		if (protocolHost != null)
		{
			StatusEventArgs args = new StatusEventArgs(account, session, address, port);
			bool allowed = protocolHost.RaiseClientDisconnected(session, args);
			// The attempt is refused unless a handler marked the args handled and the raise
			// returned true.
			if (!args.Handled || !allowed)
			{
				host.WriteLogDetailed(LogLevel.Info, callerType, eventId, operation, StringLookup.GetString(106679), new object[] { address, port });
				return false;
			}
		}
		try
		{
			IPEndPoint endpoint = NetworkHelper.ParseEndPoint(address, port);
			// Exceptions from the callback are logged so they do not escape into the socket or
			// resolution completion code.
			Action<ISshWriter> complete = writer =>
			{
				try
				{
					callback(writer);
				}
				catch (Exception ex)
				{
					host.WriteLogDetailed(LogLevel.Error, callerType, eventId, operation, StringLookup.GetString(106830), new object[] { ex });
				}
			};
			// Returns false only if the socket cannot be created or the connect cannot be started;
			// completion errors are logged and passed on as null.
			Func<bool> connect = () =>
			{
				try
				{
					Socket socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					socket.BeginConnect(endpoint, connectResult =>
					{
						SocketTransport transport;
						try
						{
							socket.EndConnect(connectResult);
							transport = new SocketTransport(socket, eventId, host.LogWriter);
							transport.Failed += (sender, e) =>
							{
								// The failure is logged with e.Value when it is non-null,
								// otherwise without it.
								if (e.Value != null)
								{
									host.WriteLogDetailed(LogLevel.Info, callerType, eventId, operation, StringLookup.GetString(107002), new object[] { address, port, e.Value });
									return;
								}
								host.WriteLogDetailed(LogLevel.Info, callerType, eventId, operation, StringLookup.GetString(106905), new object[] { address, port });
							};
						}
						catch (Exception ex)
						{
							host.WriteLogDetailed(LogLevel.Error, callerType, eventId, operation, StringLookup.GetString(106850), new object[] { address, port, ex });
							complete(null);
							return;
						}
						// The callback runs before the success line is logged.
						complete(transport);
						host.WriteLogDetailed(LogLevel.Info, callerType, eventId, operation, StringLookup.GetString(106967), new object[] { address, port });
					}, null);
					return true;
				}
				catch (Exception ex)
				{
					host.WriteLogDetailed(LogLevel.Error, callerType, eventId, operation, StringLookup.GetString(106850), new object[] { address, port, ex });
					return false;
				}
			};
			if (endpoint != null)
			{
				return connect();
			}
			NetworkHelper.BeginGetHostEntry(address, resolveResult =>
			{
				try
				{
					IPHostEntry entry = NetworkHelper.EndGetHostEntry(resolveResult);
					// endpoint is captured by the connect lambda, so this assignment is the
					// endpoint connect uses.
					endpoint = NetworkHelper.SelectEndPoint(entry, port);
				}
				catch (Exception ex)
				{
					host.WriteLogDetailed(LogLevel.Error, callerType, eventId, operation, StringLookup.GetString(106814), new object[] { address, ex });
					complete(null);
					return;
				}
				if (!connect())
				{
					complete(null);
				}
			});
			// true here means resolution was started; the outcome arrives later through the
			// callback.
			return true;
		}
		catch (Exception ex)
		{
			host.InvokeErrorOccurred(session, callerType, ex);
			return false;
		}
	}
}
