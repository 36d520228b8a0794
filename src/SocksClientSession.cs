using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex;

// Recommended reference for implementing the SOCKS protocol: https://tools.ietf.org/html/rfc1928

/// <summary>
/// Instance of the SOCKS (version 5) server which processes a single SOCKS connection.
/// </summary>
internal class SocksClientSession : IDisposable
{
    private const int BufferSize = 65536;

    private const byte Version = 5;

    private const byte AuthenticationVersion = 1;

    private const string ExpectedVersionMessage = "Expected SOCKS protocol version.";

    private static int lastInstanceId;

    private readonly CancellationTokenSource cancellationTokenSource;

    private IConnection clientSocket;

    private Socket ownedSocketToDispose;

    private IConnection targetSocket;

    private readonly ListenerSettings options;

    private readonly ConnectionAcceptor acceptor;

    private readonly ILogSink logWriter;

    /// <summary>
    /// Gets the unique identification for the connection.
    /// It is also used as a prefix for the log records.
    /// </summary>
    internal int SessionId { get; private set; }

    /// <summary>
    /// Initializes a new connection instance - creating a connection from a raw socket.
    /// </summary>
    /// <param name="rawSocket">Connection to be processed by <see cref="SocksClientSession"/></param>
    /// <param name="acceptor">Acceptor whose settings are used for <see cref="SocksClientSession"/></param>
    /// <exception cref="ArgumentNullException"><paramref name="rawSocket"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="acceptor"/> is <c>null</c>.</exception>
    public SocksClientSession(Socket rawSocket, ConnectionAcceptor acceptor)
        : this((IConnection)new SocketConnection(rawSocket), acceptor)
    {
        if (rawSocket == null)
        {
            throw new ArgumentNullException();
        }

        // Recorded so Close disposes the socket that this constructor wrapped.
        this.ownedSocketToDispose = rawSocket;
    }

    /// <summary>
    /// Initializes a new connection instance.
    /// </summary>
    /// <param name="acceptedSocket">Channel to be processed by <see cref="SocksClientSession"/></param>
    /// <param name="acceptor">Acceptor whose settings are used for <see cref="SocksClientSession"/></param>
    /// <exception cref="ArgumentNullException"><paramref name="acceptedSocket"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="acceptor"/> is <c>null</c>.</exception>
    public SocksClientSession(IConnection acceptedSocket, ConnectionAcceptor acceptor)
    {
        if (acceptedSocket == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(21630));
        }

        if (acceptor == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(21616));
        }

        this.clientSocket = acceptedSocket;
        this.cancellationTokenSource = new CancellationTokenSource();

        this.options = acceptor.Settings;
        this.acceptor = acceptor;

        // Interlocked keeps ids unique when sessions are created on several threads at once. The
        // first session gets 1.
        this.SessionId = Interlocked.Increment(ref lastInstanceId);
        this.logWriter = (ILogSink)acceptor.Settings.LogContext.CreateSubWriter(typeof(SocksClientSession), this.SessionId);
        LoggerExtensions.LogFormat(
            this.logWriter,
            LogLevel.Info,
            StringLookup.GetString(19113),
            StringLookup.GetString(21609),
            new object[] { this.SessionId, this.acceptor.InstanceId });
    }

    /// <summary>
    /// Gets a <see cref="EndPoint"/> on the remote side for which this <see cref="SocksClientSession"/> is a proxy.
    /// </summary>
    public EndPoint TargetEndPoint { get; private set; }

    /// <summary>
    /// Gets the local <see cref="EndPoint"/> of the connection to the remote side.
    /// </summary>
    public EndPoint BoundEndPoint { get; private set; }

    /// <summary>
    /// Cancels the session and releases all connections.
    /// </summary>
    public void Close()
    {
        // Cancel first so the bind handler, which received this token, can stop before the
        // connections are disposed under it.
        this.cancellationTokenSource.Cancel();
        // Disposing the client connection also ends the copy loops reading from it, which lets
        // BiDirectionalCopyAsync complete.
        this.DisposeField(ref this.clientSocket, StringLookup.GetString(21565));
        // Set only by the raw Socket constructor, so sessions built from an IConnection never
        // dispose a socket here.
        this.DisposeField(ref this.ownedSocketToDispose, StringLookup.GetString(21550));
        this.DisposeField(ref this.targetSocket, StringLookup.GetString(21536));
    }

    /// <summary>
    /// Releases all used resources.
    /// </summary>
    public void Dispose()
    {
        // Close can run more than once, since every field is cleared as it is disposed.
        this.Close();

        LoggerExtensions.LogFormat(
            this.logWriter,
            LogLevel.Info,
            StringLookup.GetString(19113),
            StringLookup.GetString(21715),
            new object[] { this.SessionId });
    }

    /// <summary>
    /// Negotiates the authentication, reads the client request and processes it.
    /// </summary>
    /// <returns>Task representing the current operation.</returns>
    public async Task RunAsync()
    {
        var buffer = new PooledBufferWriter<byte>(1024);
        var reader = new AsyncBinaryReader(buffer, this.clientSocket);

        var method = await this.NegotiateMethodAsync(reader, this.clientSocket).ConfigureAwait2(false);
        switch (method)
        {
            case PacketType2.UserNamePassword:
                {
                    var authenticated = await this.AuthenticateAsync(reader, this.clientSocket, this.options.Authenticator).ConfigureAwait2(false);
                    // The failure status has already been written, so the session simply ends.
                    if (!authenticated)
                    {
                        return;
                    }

                    break;
                }

            case PacketType2.NoAuthentication:
                break;

            default:
                return;
        }

        var request = await this.ReadRequestAsync(reader).ConfigureAwait2(false);
        // Null means an unsupported address type that has already been answered.
        if (request == null)
        {
            return;
        }

        switch (request.Command)
        {
            case MacAlgorithm.Connect:
                await this.ConnectAsync(request.Address).ConfigureAwait(false);
                return;

            case MacAlgorithm.Bind:
                if (this.options.BindAllowed)
                {
                    await this.BindAsync(request.Address).ConfigureAwait(false);
                    return;
                }

                break;
        }

        // Reached for an unrecognised command, or for Bind when BindAllowed is false.
        await this.SendReplyAsync(CompressionMethod.CommandNotSupported, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Bi-directionally copies data between the client connection and the external connection.
    /// </summary>
    /// <param name="externalSocket">Connection on the remote side of the proxy.</param>
    /// <returns>Task representing the current operation.</returns>
    private Task BiDirectionalCopyAsync(IConnection externalSocket)
    {
        var tasks = new Task[2];
        // Client to target is the upload direction.
        tasks[0] = this.CopyAsync(this.clientSocket, externalSocket, BufferSize, true);
        tasks[1] = this.CopyAsync(externalSocket, this.clientSocket, BufferSize, false);

        // Completes only when both directions have ended. Each direction closes its own
        // destination when its source ends, so one side can finish before the other.
        return CompletedTasks.WhenAll(tasks);
    }

    /// <summary>
    /// Continuously copies data from a source to a destination and closes the destination when the source ends.
    /// </summary>
    /// <param name="source">Source from which the data is copied.</param>
    /// <param name="destination">A destination to which the data is copied.</param>
    /// <param name="bufferSize">Size (in bytes) of the buffer which is used to copy data.</param>
    /// <param name="isUpload"><c>true</c> when copying from the client; <c>false</c> otherwise.</param>
    /// <returns>Task representing the current operation.</returns>
    private async Task CopyAsync(IConnection source, IConnection destination, int bufferSize, bool isUpload)
    {
        try
        {
            using (var buffer = PoolExtensions.RentSegmentFrom(ObjectPool<byte>.Shared, bufferSize))
            {
                var segment = buffer.Value;
                int n;
                // A read of zero bytes marks the end of the source and stops the loop.
                while ((n = await source.ReadSegmentAsync2(segment).ConfigureAwait2(false)) != 0)
                {
                    // Only the n bytes just read are forwarded; the rented segment may be larger.
                    await StreamExtensions2.WriteMemoryAsync(destination, new Segment<byte>(segment.Array, 0, n)).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Closing the destination passes the end of stream on to the other side.
            await destination.CloseAsync2();
        }
    }

    /// <summary>
    /// Creates the address part of a SOCKS reply for the given endpoint.
    /// </summary>
    /// <param name="endpoint">Endpoint to be sent in the reply. Can be <c>null</c>.</param>
    /// <param name="addressType">
    /// Address type of the endpoint.
    /// See https://tools.ietf.org/html/rfc1928#section-5 for available types.
    /// </param>
    /// <param name="port">Port of the endpoint.</param>
    /// <returns>The address bytes of the endpoint.</returns>
    private static byte[] CreateEndpointReplyData(EndPoint endpoint, out HashAlgorithm2 addressType, out ushort port)
    {
        switch (endpoint)
        {
            case IPEndPoint ipp:
                {
                    var addressBytes = ipp.Address.GetAddressBytes();
                    // GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6, so the length
                    // selects the type.
                    addressType = addressBytes.Length == 4 ? HashAlgorithm2.IPv4 : HashAlgorithm2.IPv6;
                    port = (ushort)ipp.Port;
                    return addressBytes;
                }

            case DnsEndPoint dnsep:
                {
                    // A one-byte length prefix followed by the ASCII host. For example,
                    // "example.com" gives 12 bytes, with 11 in the first byte.
                    var hostAsciiBytes = new byte[1 + dnsep.Host.Length];
                    hostAsciiBytes[0] = (byte)dnsep.Host.Length;
                    Encoding.ASCII.GetBytes(dnsep.Host, 0, dnsep.Host.Length, hostAsciiBytes, 1);
                    addressType = HashAlgorithm2.DomainName;
                    port = (ushort)dnsep.Port;
                    return hostAsciiBytes;
                }

            case null:
                {
                    addressType = HashAlgorithm2.IPv4;
                    port = 0;
                    return IPAddress.Any.GetAddressBytes();
                }

            default:
                {
                    throw new NotSupportedException();
                }
        }
    }

    /// <summary>
    /// Waits for an incoming connection on behalf of the client and proxies it.
    /// </summary>
    /// <param name="endPoint">Endpoint requested by the client.</param>
    /// <returns>Task representing the proxying operation.</returns>
    private async Task BindAsync(EndPoint endPoint)
    {
        PendingConnection pendingConnection = null;
        var bindHandler = this.options.BindRequestHandler;
        if (bindHandler != null)
        {
            pendingConnection = bindHandler(endPoint, this.cancellationTokenSource.Token);
        }

        if (pendingConnection == null)
        {
            await this.SendReplyAsync(CompressionMethod.ConnectionNotAllowed, null).ConfigureAwait(false);
            return;
        }

        // Bind sends two replies. The first reports the endpoint the client should announce to its
        // peer. The second, after a connection arrives, reports that peer's remote endpoint.
        var boundEndPoint = await pendingConnection.EndPointTask.ConfigureAwait2(false);
        await this.SendReplyAsync(CompressionMethod.Succeeded, boundEndPoint).ConfigureAwait(false);

        LoggerExtensions.LogFormat(
            this.logWriter,
            LogLevel.Info,
            StringLookup.GetString(19113),
            StringLookup.GetString(21646),
            new object[]
            {
                this.SessionId,
                this.ownedSocketToDispose != null ? (object)this.ownedSocketToDispose.RemoteEndPoint : StringLookup.GetString(21872),
                this.ownedSocketToDispose != null ? (object)this.ownedSocketToDispose.LocalEndPoint : StringLookup.GetString(21872),
                boundEndPoint,
            });

        var connection = await pendingConnection.ConnectionTask.ConfigureAwait2(false);
        // Stored in the field so Close disposes the accepted connection along with the client.
        this.targetSocket = connection.Transport;
        await this.SendReplyAsync(CompressionMethod.Succeeded, connection.RemoteEndPoint).ConfigureAwait(false);

        await this.BiDirectionalCopyAsync(connection.Transport).ConfigureAwait(false);

        // Runs after both copy directions have finished, releasing every connection of this
        // session.
        this.Close();
    }

    /// <summary>
    /// Opens a connection to the endpoint specified by the client and proxies it.
    /// </summary>
    /// <param name="endPoint">Destination endpoint to where a data flow should be proxied.</param>
    /// <returns>Task representing the proxying operation.</returns>
    private async Task ConnectAsync(EndPoint endPoint)
    {
        var connectHandler = this.options.ConnectRequestHandler;
        ConnectionInfo connection = null;
        if (connectHandler != null)
        {
            connection = await connectHandler(endPoint).ConfigureAwait2(false);
        }

        if (connection == null)
        {
            await this.SendReplyAsync(CompressionMethod.ConnectionNotAllowed, null).ConfigureAwait(false);
            return;
        }

        this.TargetEndPoint = endPoint;
        this.BoundEndPoint = connection.LocalEndPoint;
        this.targetSocket = connection.Transport;
        await this.SendReplyAsync(CompressionMethod.Succeeded, connection.LocalEndPoint).ConfigureAwait(false);

        LoggerExtensions.LogFormat(
            this.logWriter,
            LogLevel.Info,
            StringLookup.GetString(19113),
            StringLookup.GetString(21870),
            new object[]
            {
                this.SessionId,
                this.ownedSocketToDispose != null ? (object)this.ownedSocketToDispose.RemoteEndPoint : StringLookup.GetString(21872),
                this.ownedSocketToDispose != null ? (object)this.ownedSocketToDispose.LocalEndPoint : StringLookup.GetString(21872),
                connection.LocalEndPoint != null ? (object)connection.LocalEndPoint : StringLookup.GetString(21872),
                endPoint,
            });

        await this.BiDirectionalCopyAsync(connection.Transport).ConfigureAwait(false);

        // Same teardown as BindAsync once both copy directions have ended.
        this.Close();
    }

    /// <summary>
    /// Reads the methods offered by the client, chooses one and replies with it.
    /// </summary>
    /// <param name="reader">Reader of the client connection.</param>
    /// <param name="stream">Client connection used for the reply.</param>
    /// <returns>The chosen authentication method.</returns>
    private async Task<PacketType2> NegotiateMethodAsync(AsyncBinaryReader reader, IAsyncReader stream)
    {
        // Loads the version byte and the method count. The count must be nonzero, so at most 255
        // method bytes follow.
        await reader.ReadBytesAsync(2).ConfigureAwait(false);
        reader.ExpectByte(Version, StringLookup.GetString(21977));
        var numberMethods = reader.ExpectByteWhere(value => value != 0, StringLookup.GetString(22008));
        await reader.ReadBytesAsync(numberMethods).ConfigureAwait(false);

        var clientAuthenticationMethod = PacketType2.NoAcceptableMethods;
        foreach (byte value in reader.ByteBuffer.GetWrittenMemory(numberMethods))
        {
            var method = (PacketType2)value;
            // Exactly one method is acceptable: no authentication when Authenticator is null, otherwise
            // user name and password. The first match in the client's order wins. With no match,
            // NoAcceptableMethods is sent and RunAsync falls into its default case and returns.
            if (this.options.Authenticator == null && method == PacketType2.NoAuthentication ||
                this.options.Authenticator != null && method == PacketType2.UserNamePassword)
            {
                clientAuthenticationMethod = method;
                break;
            }
        }

        // Drops the method bytes so the next read starts at the request header.
        reader.ByteBuffer.Consume(numberMethods);

        // reply which version of authentication we will use, with which method
        await WriteTwoBytesAsync(stream, Version, (byte)clientAuthenticationMethod).ConfigureAwait(false);

        return clientAuthenticationMethod;
    }

    /// <summary>
    /// Reads the client request.
    /// </summary>
    /// <param name="reader">Reader of the client connection.</param>
    /// <returns>The requested command and endpoint; <c>null</c> if the address type is not supported.</returns>
    private async Task<ConnectReply> ReadRequestAsync(AsyncBinaryReader reader)
    {
        // Header: version, command, reserved byte, address type.
        await reader.ReadBytesAsync(4).ConfigureAwait(false);
        reader.ExpectByte(Version, StringLookup.GetString(21977));
        var command = reader.ReadEnum<MacAlgorithm>();
        // The reserved byte must be zero.
        reader.ExpectByte(0, null); // reserved field
        var addressType = reader.ReadEnum<HashAlgorithm2>();

        EndPoint endpoint;
        switch (addressType)
        {
            case HashAlgorithm2.IPv4:
                {
                    // Four address bytes plus a two-byte port.
                    await reader.ReadBytesAsync(6).ConfigureAwait(false);
                    var ipv4Bytes = reader.ReadBytes(4);
                    var port = reader.ReadUInt16();
                    endpoint = new IPEndPoint(new IPAddress(ipv4Bytes), port);
                    break;
                }

            case HashAlgorithm2.IPv6:
                {
                    // Sixteen address bytes plus a two-byte port.
                    await reader.ReadBytesAsync(18).ConfigureAwait(false);
                    var ipv6Bytes = reader.ReadBytes(16);
                    var port = reader.ReadUInt16();
                    endpoint = new IPEndPoint(new IPAddress(ipv6Bytes), port);
                    break;
                }

            case HashAlgorithm2.DomainName:
                {
                    var domainNameLength = await reader.ReadByteAsync().ConfigureAwait2(false);
                    // The host name bytes plus the two-byte port. A length byte of 11 reads 13
                    // bytes.
                    await reader.ReadBytesAsync(domainNameLength + 2).ConfigureAwait(false);
                    var hostname = reader.ReadAndProject(
                        domainNameLength,
                        segment => Encoding.ASCII.GetString(segment.Array, segment.Offset, domainNameLength));
                    var port = reader.ReadUInt16();
                    endpoint = new DnsEndPoint(hostname, port);
                    break;
                }

            // The reply has already been sent here, so RunAsync only needs to stop on null.
            default:
                {
                    await this.SendReplyAsync(CompressionMethod.AddressTypeNotSupported, null).ConfigureAwait(false);
                    return null;
                }
        }

        var request = new ConnectReply();
        request.Command = command;
        request.Address = endpoint;
        return request;
    }

    /// <summary>
    /// Atomically takes the value out of a field and disposes it, logging any failure.
    /// </summary>
    /// <param name="field">Field holding the object to dispose.</param>
    /// <param name="name">Name of the object used in the log.</param>
    private void DisposeField<T>(ref T field, string name) where T : class
    {
        // Exchange takes the value out and nulls the field in one step, so a repeated or
        // concurrent Close finds null and disposes each object at most once.
        var disposable = Interlocked.Exchange(ref field, null) as IDisposable;
        if (disposable != null)
        {
            try
            {
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                LoggerExtensions.LogFormat(
                    this.logWriter,
                    LogLevel.Error,
                    StringLookup.GetString(19113),
                    StringLookup.GetString(21752),
                    new object[] { name, ex });
            }
        }
    }

    /// <summary>
    /// Sends a SOCKS reply to the client.
    /// </summary>
    /// <param name="reply">Reply code.</param>
    /// <param name="endPoint">Endpoint to be sent in the reply. Can be <c>null</c>.</param>
    /// <returns>Task representing the current operation.</returns>
    private async Task SendReplyAsync(CompressionMethod reply, EndPoint endPoint)
    {
        HashAlgorithm2 addressType;
        ushort port;
        var addressBytes = CreateEndpointReplyData(endPoint, out addressType, out port);
        // Six fixed bytes: version, reply code, reserved, address type, and a two-byte port. An
        // IPv4 reply is 6 + 4 = 10 bytes; an IPv6 reply is 22.
        var length = 6 + addressBytes.Length;
        // The rented array may be longer than length, so only the first length bytes are sent.
        var buffer = ObjectPool<byte>.Shared.Rent(length);
        try
        {
            buffer[0] = Version;
            buffer[1] = (byte)reply;
            buffer[2] = 0;
            buffer[3] = (byte)addressType;
            Array.Copy(addressBytes, 0, buffer, 4, addressBytes.Length);
            // The port follows directly after the address bytes.
            ByteArrayUtilities.WriteUInt16(buffer, 4 + addressBytes.Length, port);
            await StreamExtensions2.WriteMemoryAsync(this.clientSocket, new Segment<byte>(buffer, 0, length)).ConfigureAwait(false);
        }
        finally
        {
            // The buffer goes back to the pool even if the write fails.
            ObjectPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Reads the user name and password of the client and validates them.
    /// </summary>
    /// <param name="reader">Reader of the client connection.</param>
    /// <param name="stream">Client connection used for the reply.</param>
    /// <param name="validator">Validator of the credentials.</param>
    /// <returns><c>true</c> if the client is authenticated; <c>false</c> otherwise.</returns>
    private async Task<bool> AuthenticateAsync(AsyncBinaryReader reader, IAsyncReader stream, AuthenticateHandler validator)
    {
        // Loads the subnegotiation version byte and the user name length byte.
        await reader.ReadBytesAsync(2).ConfigureAwait(false);
        reader.ExpectByte(AuthenticationVersion, null);
        var usernameLength = reader.ReadByte();
        // The user name plus the following password length byte, so both can be read without
        // another wait.
        await reader.ReadBytesAsync(usernameLength + 1).ConfigureAwait(false);
        var username = reader.ReadAndProject(
            usernameLength,
            segment => Encoding.ASCII.GetString(segment.Array, segment.Offset, usernameLength));
        var passwordLength = reader.ReadByte();
        // The password length can be zero, giving an empty password.
        var password = await reader.ReadAndProjectAsync(
            passwordLength,
            segment => Encoding.ASCII.GetString(segment.Array, segment.Offset, passwordLength)).ConfigureAwait2(false);

        var authenticateResult = await validator(username, password).ConfigureAwait2(false);
        // Any nonzero status tells the client that authentication failed.
        var status = authenticateResult ? CompressionMethod.Succeeded : CompressionMethod.ConnectionNotAllowed;
        await WriteTwoBytesAsync(stream, AuthenticationVersion, (byte)status).ConfigureAwait(false);

        return authenticateResult;
    }

    /// <summary>
    /// Writes two bytes to the connection.
    /// </summary>
    private static async Task WriteTwoBytesAsync(IAsyncReader stream, byte first, byte second)
    {
        // Rented before the try, and returned only after the write has completed or thrown.
        var buffer = ObjectPool<byte>.Shared.Rent(2);
        buffer[0] = first;
        buffer[1] = second;
        try
        {
            await StreamExtensions2.WriteMemoryAsync(stream, new Segment<byte>(buffer, 0, 2)).ConfigureAwait(false);
        }
        finally
        {
            ObjectPool<byte>.Shared.Return(buffer);
        }
    }

    private class ConnectReply
    {
        public MacAlgorithm Command;

        public EndPoint Address;
    }
}
