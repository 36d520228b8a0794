/*
 * Implements a single-connection HTTP client whose transport comes from a subclass through
 * CreateConnection. A caller starts a request with SendRequestWithHeaders, may attach a body with
 * SetRequestBody, then calls GetResponse. GetResponse connects on demand, builds and writes the
 * headers, sends the body (plain, chunked, or after an interim response), and loops through
 * reconnects and authentication challenges until it has a final response. The SocketReader in
 * _reader is the shared connection state, and CloseConnection, DetachSocketReader and
 * GetResponse's cleanup all clear it. _target marks a request in progress, so calls must alternate
 * between SendRequestWithHeaders and GetResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net;

/// <summary>
/// Disposing closes the current connection. Subclasses must supply CreateConnection and can
/// override the retry, pre-authentication, post-authentication and exception hooks.
/// </summary>
abstract class HttpClientBase: IDisposable
{
  /// <summary>
  /// Shared counter, incremented atomically in the constructor, so each instance gets a distinct Id
  /// starting at 1.
  /// </summary>
  private static int s_lastId;
  private readonly int _id;
  private readonly string _scheme;
  private readonly string _host;
  private readonly int _port;
  /// <summary>
  /// Non-null from SendRequestWithHeaders until GetResponse finishes; a second
  /// SendRequestWithHeaders in that window throws.
  /// </summary>
  private string _target;
  private HttpHeaders _headers;
  /// <summary>
  /// Null means no body. After a non-buffered stream has been sent it is replaced by Stream.Null,
  /// which GetResponse treats as a body that cannot be sent again.
  /// </summary>
  private Stream _body;
  private bool _chunked;
  /// <summary>
  /// Null means unknown length; SetRequestBody turns negative values into null.
  /// </summary>
  private long? _contentLength;
  private Action<int> _progress;
  /// <summary>
  /// The live connection; null means no connection is open and EnsureConnected will create one.
  /// </summary>
  private SocketReader _reader;
  /// <summary>
  /// Set on the first connect and never cleared here; EnsureConnected uses it to choose between two
  /// log texts.
  /// </summary>
  private bool _connected;
  private bool _authenticated;
  /// <summary>
  /// Set on each new connection and after credentials are added; BuildRequestHeaders needs it
  /// before it enables expect-continue.
  /// </summary>
  private bool _mayExpectContinue;
  /// <summary>
  /// Recomputed for each attempt in BuildRequestHeaders; true means the body may be held back until
  /// the server's interim reply.
  /// </summary>
  private bool _expectContinue;
  /// <summary>
  /// Stops SendRequestBody from sending the body twice in one attempt; BuildRequestHeaders resets
  /// it.
  /// </summary>
  private bool _bodySent;
  private int _timeout;
  private int _requestCount;
  private Encoding _encoding;
  private readonly ScopedLogWriter _logger;
  /// <summary>
  /// When this returns false, headers carrying credentials are not logged raw; SendHeaders logs a
  /// masked copy instead.
  /// </summary>
  private Func<bool> _logSensitiveData;
  /// <summary>
  /// Null until SetCancellation or Cancel creates a source.
  /// </summary>
  private CancellationTokenSource _cancellation;

  /// <summary>
  /// Called only from EnsureConnected when no reader exists; the returned stream is wrapped in a
  /// SocketReader.
  /// </summary>
  protected abstract ITimedStream CreateConnection(string host, int port, bool secure);

  internal void LogMessage(LogLevel level, string source, string format, params object[] args)
  {
    LoggerExtensions.LogFormat(this._logger, level, source, format, args);
  }
  internal void LogBytes(LogLevel level, string source, string message, byte[] buffer, int offset, int count)
  {
    this._logger.Write(level, source, message, buffer, offset, count);
  }

  protected ScopedLogWriter LogSource => this._logger;
  public void SetLogWriter(ILogWriter writer) => this.SetLogWriterAndCancelCheck(writer, null);

  /// <summary>
  /// A null check is replaced by DefaultLogCheck, which returns false, so credentials stay out of
  /// logs unless the caller supplies a check that returns true.
  /// </summary>
  public void SetLogWriterAndCancelCheck(ILogWriter writer, Func<bool> logSensitiveData)
  {
    this._logger.Inner = writer;
    if (logSensitiveData == null)
      logSensitiveData = new Func<bool>(HttpClientBase.DefaultLogCheck);
    this._logSensitiveData = logSensitiveData;
  }

  public bool IsCancelled
  {
    get => this._cancellation != null && this._cancellation.IsCancellationRequested;
  }

  public CancellationTokenSource Cancellation => this._cancellation;

  /// <summary>
  /// Passing null installs a fresh source, so Cancellation is non-null afterwards.
  /// </summary>
  public void SetCancellation(CancellationTokenSource cancellation)
  {
    this._cancellation = cancellation ?? new CancellationTokenSource();
  }

  public bool LogSuppressed { get; set; }

  public int Id => this._id;

  public HttpAuthentication Authentication { get; set; }

  public HttpAuthentication AcceptedAuthentication { get; private set; }

  public bool PreAuthenticate { get; set; }

  public bool AllowsAuthentication { get; set; }

  public bool Expect100Continue { get; set; }

  public string UserName { get; set; }

  public string Password { get; set; }

  public string ContentType
  {
    get => this._headers[StringLookup.GetString(29905)];
    set => this._headers[StringLookup.GetString(29905)] = value;
  }

  public string ConnectionHeader
  {
    get => this._headers[StringLookup.GetString(29892)];
    set => this._headers[StringLookup.GetString(29892)] = value;
  }

  public DecompressionMethods DecompressionMethods { get; set; }

  /// <summary>
  /// True when the connection header is absent or equals the lookup value, compared ignoring case.
  /// BuildRequestHeaders fills in that value when the header is missing. ReleaseResponse uses this
  /// request-side value, not the response's.
  /// </summary>
  internal bool IsKeepAlive
  {
    get
    {
      string connection = this._headers[StringLookup.GetString(29892)];
      return connection == null || string.Equals(connection, StringLookup.GetString(29945), StringComparison.OrdinalIgnoreCase);
    }
  }

  public string Method { get; set; }

  public HttpHeaders Headers
  {
    get => this._headers;
    set => this._headers = value;
  }

  public bool IsConnected => this._connected;

  public bool IsAuthenticated => this._authenticated;

  public int Timeout
  {
    get => this._timeout;
    // The new value is applied to the open reader straight away, if there is one.
    set
    {
      this._timeout = value;
      if (this._reader == null)
        return;
      this._reader.Timeout = value;
    }
  }

  public int MaxHeaderLength { get; set; }

  public string Accept { get; set; }

  /// <summary>
  /// Compares the scheme to one lookup string, ignoring case. The result drives the secure flag
  /// passed to CreateConnection and the default-port check in BuildRequestHeaders.
  /// </summary>
  private bool IsSecure => this._scheme.Equals(StringLookup.GetString(29934), StringComparison.OrdinalIgnoreCase);

  public string Host => this._host;

  public int Port => this._port;

  public string Target => this._target;

  /// <summary>
  /// Only the scheme, host and port are taken from the URI; the request target is supplied for each
  /// request. Headers are encoded as UTF-8 without a byte-order mark.
  /// </summary>
  public HttpClientBase(Uri uri)
  {
    this._id = Interlocked.Increment(ref HttpClientBase.s_lastId);
    this._logger = new ScopedLogWriter(null, new int?(), null);
    this._logSensitiveData = new Func<bool>(HttpClientBase.InitialLogCheck);
    this._scheme = uri.Scheme;
    this._host = uri.Host;
    this._port = uri.Port;
    this._headers = new HttpHeaders();
    this.Method = StringLookup.GetString(29928);
    this.Accept = StringLookup.GetString(29924);
    this.MaxHeaderLength = 350;
    this._timeout = 120000;
    this._encoding = new UTF8Encoding(false);
  }

  /// <summary>
  /// Hands the reader over without closing it and leaves the client unconnected. GetResponse calls
  /// it for non-keep-alive responses, so a later request cannot reuse that reader and GetResponse's
  /// cleanup does not close it.
  /// </summary>
  protected SocketReader DetachSocketReader()
  {
    SocketReader socketReader = this._reader;
    if (socketReader == null)
      throw new InvalidOperationException(StringLookup.GetString(29843));
    this._reader = null;
    return socketReader;
  }

  internal void ThrowIfCancelled()
  {
    if (this.IsCancelled)
      throw new HttpException(StringLookup.GetString(29828), HttpExceptionStatus.RequestCanceled);
  }

  /// <summary>
  /// Closes the reader after signalling cancellation so that a blocked send or receive is
  /// interrupted. Failures to close are logged at Info and are not thrown. The _reader field is
  /// left as it is.
  /// </summary>
  public void Cancel()
  {
    if (this._cancellation == null)
      this._cancellation = new CancellationTokenSource();
    this._cancellation.Cancel();
    if (this._reader == null)
      return;
    try
    {
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(29863), this.Id);
      this._reader.Close();
    }
    catch (Exception ex)
    {
      this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30063), this.Id, ex);
    }
  }

  public void Dispose() => this.CloseConnection();

  /// <summary>
  /// _reader is set to null even if Close throws, so the next EnsureConnected always opens a new
  /// connection.
  /// </summary>
  private void CloseConnection()
  {
    if (this._reader != null)
    {
      try
      {
        this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(30000), this.Id);
        this._reader.Close();
      }
      catch (Exception ex)
      {
        this.LogMessage(LogLevel.Error, StringLookup.GetString(29868), StringLookup.GetString(30164), this.Id, ex);
      }
    }
    this._reader = null;
  }

  /// <summary>
  /// Returns false when there is no reader, when cancellation was requested, when EnsureData(false)
  /// reports true, or when the reader is closed.
  /// </summary>
  public bool IsConnectionAlive()
  {
    try
    {
      SocketReader reader = this._reader;
      if (reader == null || this.IsCancelled)
        return false;
      if (this._reader.EnsureData(false))
        return false;
      if (this._reader.IsClosed)
        return false;
      return true;
    }
    catch (Exception ex)
    {
      // Socket, TLS and disposed-object errors are expected when a connection drops, so they are
      // logged at Debug; any other error is logged at Error. The connection is closed in every
      // case.
      LogLevel logLevel = !(ex is SocketException) ? (!(ex is TlsException) ? (!(ex is ObjectDisposedException) ? LogLevel.Error : LogLevel.Debug) : LogLevel.Debug) : LogLevel.Debug;
      this.LogMessage(logLevel, StringLookup.GetString(29868), StringLookup.GetString(30110), ex);
      this.CloseConnection();
      return false;
    }
  }

  public void SendRequest(string target) => this.SendRequestWithHeaders(StringLookup.GetString(29928), target, null);

  /// <summary>
  /// A null headers argument clears the existing collection. A non-null one replaces it, so
  /// BuildRequestHeaders later writes into the caller's object.
  /// </summary>
  public void SendRequestWithHeaders(string method, string target, HttpHeaders headers)
  {
    if (this._target != null)
      throw new InvalidOperationException(StringLookup.GetString(30142));
    this._target = target;
    this.Method = method;
    this._body = null;
    this._chunked = false;
    this._contentLength = new long?();
    this._progress = null;
    if (headers == null)
      this._headers.ClearAll();
    else
      this._headers = headers;
  }

  /// <summary>
  /// A buffered body is sent unchunked with no declared length; GetResponse later takes the length
  /// from the stream's Length because it is a BufferedStream.
  /// </summary>
  public void SendBody(BufferedStream body, Action<int> progress) => this.SetRequestBody(body, false, new long?(), progress);

  /// <summary>
  /// Only one body per request; SendRequestWithHeaders clears the previous one. For example, a
  /// contentLength of -1 is stored as null.
  /// </summary>
  public void SetRequestBody(Stream body, bool chunked, long? contentLength, Action<int> progress)
  {
    if (body == null)
      throw new ArgumentNullException(StringLookup.GetString(30298));
    if (this._body != null)
      throw new InvalidOperationException(StringLookup.GetString(30284));
    this._body = body;
    this._chunked = chunked;
    this._contentLength = !contentLength.HasValue || contentLength.Value < 0L ? new long?() : contentLength;
    this._progress = progress;
  }

  /// <summary>
  /// An existing reader for which Poll(0) returns true is closed and replaced. The success flag
  /// makes sure a failed connect leaves no half-open reader behind. A new connection resets
  /// _mayExpectContinue and the request count.
  /// </summary>
  public void EnsureConnected()
  {
    bool success = false;
    try
    {
      if (this._reader != null && this._reader.Poll(0))
        this.CloseConnection();
      if (this._reader == null)
      {
        this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30304), this._connected ? StringLookup.GetString(30267) : StringLookup.GetString(30269), this._scheme, this._host, this._port);
        if (!this.LogSuppressed)
          LogWriterBase.LogSessionDetails(this.LogSource, OptionsFactory.Create(), new Choice?(), null, this._id, true);
        ITimedStream socket = this.CreateConnection(this._host, this._port, this.IsSecure);
        this._reader = new SocketReader(socket, this);
        this._connected = true;
        this._mayExpectContinue = true;
        this._requestCount = 0;
      }
      success = true;
    }
    finally
    {
      if (!success)
        this.CloseConnection();
    }
  }

  /// <summary>
  /// Loops because Send may accept fewer bytes than offered. For example, with a count of 1000,
  /// sends of 600 and then 400 take two passes. Cancellation is checked before each send.
  /// </summary>
  private void WriteBytes(byte[] buffer, int offset, int count)
  {
    while (count > 0)
    {
      this.ThrowIfCancelled();
      int sent = this._reader.Send(buffer, offset, count);
      if (!this._logger.IsSuspended)
        this.LogBytes(LogLevel.Verbose, StringLookup.GetString(29868), StringLookup.GetString(30263), buffer, offset, sent);
      offset += sent;
      count -= sent;
    }
  }

  private void SendHeaders(BufferedStream headers, bool hasCredentials)
  {
    this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(30253), headers.Length);
    // Logging is suspended only when credentials are present and the sensitive-data check refuses
    // them. The using block resumes logging even if the write throws.
    bool suspend = hasCredentials && !this._logSensitiveData();
    using (this._logger.Suspend(suspend))
    {
      headers.ForEachBlock((byte[] block, int length) => this.WriteBytes(block, 0, length));
    }
    if (!suspend)
      return;
    // A masked copy is built only when the log level is at or below Verbose. WriteHeaders with
    // forLog set replaces the authorization value.
    if (this.LogSource.Level > LogLevel.Verbose)
      return;
    BufferedStream logCopy = new BufferedStream(16384);
    this.WriteHeaders(logCopy, true);
    logCopy.ForEachBlock((byte[] block, int length) => this.LogBytes(LogLevel.Verbose, StringLookup.GetString(29868), StringLookup.GetString(30263), block, 0, length));
  }

  /// <summary>
  /// Non-buffered streams are read in 16384-byte segments. Progress receives the running total of
  /// body bytes, not including chunk framing.
  /// </summary>
  private void SendRequestBody()
  {
    // GetResponse may call this after an interim reply and again after a 401; this flag keeps the
    // body from being sent twice.
    if (this._bodySent)
      return;
    Action<int> progress = this._progress;
    ByteSource<byte> buffer;
    BufferedStream bufferedBody = this._body as BufferedStream;
    if (bufferedBody != null)
    {
      buffer = bufferedBody;
    }
    else
    {
      buffer = StreamReaders.AsChunkSource(this._body, 16384);
    }
    string lengthInfo = !this._contentLength.HasValue ? "" : StringUtilities.Format(StringLookup.GetString(30416), new object[] { this._contentLength.Value });
    string unbufferedInfo = bufferedBody == null ? StringLookup.GetString(30402) : "";
    string chunkedInfo = this._chunked ? StringLookup.GetString(30452) : "";
    this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(30435), lengthInfo, unbufferedInfo, chunkedInfo);
    int position = 0;
    if (!this._chunked)
    {
      buffer.ForEachSegment(segment =>
      {
        this.WriteBytes(segment.Array, segment.Offset, segment.Count);
        position += segment.Count;
        if (progress == null)
          return;
        progress(position);
      });
    }
    else
    {
      MemoryStream tempBuffer = new MemoryStream();
      try
      {
        // Each segment is framed as its size text, CR LF, the data, then CR LF. For example, a
        // 5-byte segment goes out as the size digits, two bytes, five data bytes and two bytes,
        // all in one WriteBytes call.
        buffer.ForEachSegment(segment =>
        {
          string sizeText = segment.Count.ToString(StringLookup.GetString(29487), CoreUtilities.InvariantCulture);
          int index = 0;
          while (index < sizeText.Length)
          {
            tempBuffer.WriteByte((byte) sizeText[index]);
            ++index;
          }
          tempBuffer.WriteByte((byte) 13);
          tempBuffer.WriteByte((byte) 10);
          tempBuffer.Write(segment.Array, segment.Offset, segment.Count);
          tempBuffer.WriteByte((byte) 13);
          tempBuffer.WriteByte((byte) 10);
          // GetBuffer is used with Position as the length, so bytes left over from a longer
          // earlier segment are not sent. Position is reset after each segment.
          this.WriteBytes(tempBuffer.GetBuffer(), 0, (int) tempBuffer.Position);
          position += segment.Count;
          if (progress != null)
            progress(position);
          tempBuffer.Position = 0L;
        });
        // The terminating chunk is the byte 48 ('0') followed by CR LF CR LF.
        tempBuffer.WriteByte((byte) 48);
        tempBuffer.WriteByte((byte) 13);
        tempBuffer.WriteByte((byte) 10);
        tempBuffer.WriteByte((byte) 13);
        tempBuffer.WriteByte((byte) 10);
        this.WriteBytes(tempBuffer.GetBuffer(), 0, (int) tempBuffer.Position);
      }
      finally
      {
        tempBuffer?.Dispose();
      }
    }
    // A non-buffered stream cannot be replayed, so it is replaced by Stream.Null. A later retry in
    // GetResponse then fails instead of sending an empty body.
    if (!(this._body is BufferedStream))
      this._body = Stream.Null;
    this._bodySent = true;
  }

  /// <summary>
  /// WriteRequest uses this to decide whether a failed header write gets one reconnect; by default
  /// only socket errors qualify.
  /// </summary>
  public virtual bool IsRetryableException(Exception error)
  {
    return error is SocketException;
  }

  /// <summary>
  /// The headers are built once and the same buffer is sent again after a reconnect. A second
  /// failure, or a non-retryable first one, propagates to GetResponse.
  /// </summary>
  private void WriteRequest(bool hasCredentials)
  {
    this.EnsureConnected();
    this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30348), this.Method, this._target);
    this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(30387), this.AllowsAuthentication, this.AllowsAuthentication && this.Headers[StringLookup.GetString(30555)] == null ? StringLookup.GetString(30541) : "");
    BufferedStream headers = this.BuildRequestHeaders();
    bool success = false;
    try
    {
      this.SendHeaders(headers, hasCredentials);
      success = true;
    }
    catch (Exception ex)
    {
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(30580), ex);
      if (!this.IsRetryableException(ex))
        throw;
    }
    if (!success)
    {
      this.CloseConnection();
      this.EnsureConnected();
      this.SendHeaders(headers, hasCredentials);
    }
    ++this._requestCount;
  }

  /// <summary>
  /// A null response means the connection ended before a reply. Closing it makes the next
  /// WriteRequest reconnect, and GetResponse counts that as a failed attempt.
  /// </summary>
  private HttpClientResponse ReadResponseOrClose()
  {
    SocketReader reader = this._reader;
    if (reader == null)
      throw new InvalidOperationException(StringLookup.GetString(29843));
    HttpClientResponse httpClientResponse = HttpClientResponse.ReadResponse(reader, this);
    if (httpClientResponse == null)
    {
      this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30483), new object[0]);
      this.CloseConnection();
    }
    return httpClientResponse;
  }

  public HttpClientResponse GetResponse()
  {
    if (this._target == null)
      throw new InvalidOperationException(StringLookup.GetString(30466));
    bool responseReturned = false;
    try
    {
      SspiContext context = null;
      bool completed = false;
      string authType = null;
      bool hasCredentials = false;
      // With PreAuthenticate, credentials are sent only if an earlier request authenticated and
      // the accepted schemes overlap the configured ones. Otherwise the subclass's
      // TryPreAuthenticate decides; by default it declines.
      if (this.PreAuthenticate)
      {
        hasCredentials = this._authenticated && (this.Authentication & this.AcceptedAuthentication) != HttpAuthentication.None;
      }
      else if (this.AllowsAuthentication && ((this.Authentication & HttpAuthentication.Basic) != HttpAuthentication.None || this.UserName != null))
      {
        hasCredentials = this.TryPreAuthenticate();
        if (hasCredentials)
          this.AcceptedAuthentication |= HttpAuthentication.Basic;
      }
      if (hasCredentials)
      {
        authType = this.BuildAuthorization(null, out context, out completed);
        this._mayExpectContinue = true;
      }
      // Buffered bodies, and non-chunked bodies with no length, declare their stream Length.
      if (this._body != null && (this._body is BufferedStream || !this._chunked && !this._contentLength.HasValue))
        this._contentLength = new long?(this._body.Length);
      int attempts = 0;
      while (true)
      {
        // Only null responses increment attempts, so three connection drops end the request with
        // ConnectionClosed.
        if (attempts >= 3)
          throw new HttpException(StringLookup.GetString(30501), HttpExceptionStatus.ConnectionClosed);
        if (this._body == Stream.Null)
          throw new HttpException(StringLookup.GetString(30674), HttpExceptionStatus.RequestCanceled);
        // The flag is true only when the scheme is the one BuildAuthorization returns in its last
        // branch, whose header value SendHeaders must keep out of raw logs.
        this.WriteRequest(authType == StringLookup.GetString(30602));
        // When expect-continue is on and EnsureData(MaxHeaderLength) reports data ready, the body
        // is held back until the interim reply has been read.
        if (this._body != null && (!this._expectContinue || !this._reader.EnsureData(this.MaxHeaderLength)))
          this.SendRequestBody();
        HttpClientResponse httpClientResponse = this.ReadResponseOrClose();
        if (httpClientResponse == null)
        {
          ++attempts;
          continue;
        }
        // A protocol switch is returned at once; the connection stays with the client and no
        // further reading is done.
        if (httpClientResponse.StatusCode == HttpStatusCode.SwitchingProtocols)
        {
          responseReturned = true;
          return httpClientResponse;
        }
        // For other interim replies, the held-back body is sent and the final response is read
        // next.
        if (httpClientResponse.Group == HttpStatusGroup.Information)
        {
          if (this._expectContinue)
            this.SendRequestBody();
          httpClientResponse = this.ReadResponseOrClose();
          if (httpClientResponse == null)
          {
            ++attempts;
            continue;
          }
        }
        if (!httpClientResponse.IsKeepAlive)
          this.DetachSocketReader();
        // Success and redirects record the authentication. OnAuthenticated runs only in the
        // last-branch scheme case, and only when Basic is allowed and UserName is set.
        if (httpClientResponse.Group == HttpStatusGroup.Success || httpClientResponse.Group == HttpStatusGroup.Redirect)
        {
          if (authType != null)
          {
            if (this.AllowsAuthentication && authType == StringLookup.GetString(30602) && (this.Authentication & HttpAuthentication.Basic) != HttpAuthentication.None && this.UserName != null)
              this.OnAuthenticated();
            this._authenticated = true;
            this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30596), authType);
          }
          responseReturned = true;
          return httpClientResponse;
        }
        // Every status except 401 is returned to the caller unchanged.
        if (httpClientResponse.StatusCode == HttpStatusCode.ExpectationFailed || httpClientResponse.StatusCode != HttpStatusCode.Unauthorized)
        {
          responseReturned = true;
          return httpClientResponse;
        }
        if (this._expectContinue)
          this.SendRequestBody();
        this._mayExpectContinue = true;
        if (!this.HandleAuthChallenge(httpClientResponse, ref authType, ref context, ref completed))
        {
          responseReturned = true;
          return httpClientResponse;
        }
        // The challenge body is discarded so the same connection can carry the resent request.
        httpClientResponse.DiscardBody();
      }
    }
    catch (HttpException ex)
    {
      this.LogFailure(StringLookup.GetString(28764), ex);
      throw;
    }
    catch (Exception ex)
    {
      this.LogFailure(StringLookup.GetString(28764), ex);
      throw this.CreateException(StringLookup.GetString(28736), HttpExceptionStatus.SendFailure, ex);
    }
    finally
    {
      // Clearing _target allows the next SendRequestWithHeaders. Unless a response was handed out,
      // the connection is closed so a half-finished exchange is never reused.
      this._target = null;
      if (!responseReturned && this._reader != null)
        this.CloseConnection();
    }
  }

  /// <summary>
  /// Returns true when a new Authorization header has been set and the request should be resent.
  /// Returns false to hand the 401 to the caller.
  /// </summary>
  private bool HandleAuthChallenge(HttpClientResponse response, ref string authType, ref SspiContext context, ref bool completed)
  {
    IList<string> challenges = response.Headers.GetValues(StringLookup.GetString(28768));
    foreach (string challenge in challenges)
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(28687), challenge);
    // On the first challenge the server's offered methods are recorded. If any challenge starts
    // with the digest prefix, the text after that prefix is passed to BuildAuthorization.
    if (authType == null)
    {
      this.AcceptedAuthentication = response.AuthenticationMethods;
      if (this.Authentication == HttpAuthentication.None)
        return false;
      this.ReleaseResponse(response);
      string digestChallenge = null;
      string digestPrefix = StringLookup.GetString(28715);
      foreach (string challenge in challenges)
      {
        if (challenge.StartsWith(digestPrefix, StringComparison.OrdinalIgnoreCase))
        {
          digestChallenge = challenge.Substring(digestPrefix.Length);
          break;
        }
      }
      authType = this.BuildAuthorization(digestChallenge, out context, out completed);
      return true;
    }
    // Multi-leg exchange for the context-based schemes. Only schemes other than the last-branch
    // and digest names, whose context is not yet complete, continue.
    if (context != null && authType != StringLookup.GetString(30602) && authType != StringLookup.GetString(28707) && !completed)
    {
      foreach (string challenge in challenges)
      {
        int schemeIndex = challenge.IndexOf(authType + StringLookup.GetString(28892), StringComparison.OrdinalIgnoreCase);
        if (schemeIndex >= 0)
        {
          // Skips the scheme name plus one character. For example, a 9-character scheme found at
          // index 0 gives a token starting at index 10, running to the next comma or to the end.
          int startIndex = schemeIndex + authType.Length + 1;
          int tokenEnd = challenge.IndexOf(',', startIndex);
          if (tokenEnd < 0)
            tokenEnd = challenge.Length;
          string token = challenge.Substring(startIndex, tokenEnd - startIndex);
          this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(28890), token);
          byte[] incomingToken = Convert.FromBase64String(token);
          byte[] outgoingToken = context.GetNextToken(incomingToken, out completed);
          this.ReleaseResponse(response);
          this.SetAuthorization(authType, outgoingToken);
          return true;
        }
      }
    }
    return false;
  }

  protected virtual void OnAuthenticated()
  {
  }

  protected virtual bool TryPreAuthenticate() => false;

  /// <summary>
  /// When cancelled, the failure is logged at Info; the exception is omitted if it is itself a
  /// cancellation error.
  /// </summary>
  internal void LogFailure(string operation, Exception error)
  {
    if (!this.IsCancelled)
    {
      this.LogMessage(LogLevel.Error, StringLookup.GetString(29868), StringLookup.GetString(28806), operation, error);
    }
    else
    {
      if (HttpClientBase.IsCancellationException(error))
        this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(28923), operation);
      else
        this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(28901), operation, error);
    }
  }

  /// <summary>
  /// Matches a RequestCanceled HttpException directly or as the immediate inner exception.
  /// </summary>
  private static bool IsCancellationException(Exception error)
  {
    if (error == null)
      return false;
    if (error is ObjectDisposedException)
      return false;
    HttpException httpException = error as HttpException;
    if (httpException != null && httpException.Status == HttpExceptionStatus.RequestCanceled)
      return true;
    HttpException innerException = error.InnerException as HttpException;
    return innerException != null && innerException.Status == HttpExceptionStatus.RequestCanceled;
  }

  /// <summary>
  /// Subclasses can override this to return a derived exception type for wrapped failures.
  /// </summary>
  protected virtual HttpException CreateException(
    string message,
    HttpExceptionStatus status,
    Exception innerException)
  {
    return new HttpException(message, status, innerException);
  }

  /// <summary>
  /// The response is closed only when the request asked to keep the connection open.
  /// </summary>
  public void ReleaseResponse(HttpClientResponse response)
  {
    if (this.IsKeepAlive)
    {
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(28861), new object[0]);
      response.CloseResponse();
    }
  }

  private void SetAuthorization(string scheme, byte[] token)
  {
    // The header value is the scheme, the lookup separator and the Base64 token. It is logged at
    // Debug for every scheme except the last-branch one, whose token carries the user name and
    // password.
    string value = scheme + StringLookup.GetString(28892) + Convert.ToBase64String(token);
    if (scheme != StringLookup.GetString(30602))
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(29017), value);
    this._headers[StringLookup.GetString(30555)] = value;
  }

  private string BuildAuthorization(string digestChallenge, out SspiContext context, out bool completed)
  {
    // Uses only schemes both accepted by the server and configured locally. The order of
    // preference is Negotiate, then NTLM, then Kerberos, each subject to the platform checks, then
    // digest, then the last branch.
    HttpAuthentication httpAuthentication = this.AcceptedAuthentication & this.Authentication;
    string name;
    if ((httpAuthentication & HttpAuthentication.Negotiate) != HttpAuthentication.None && !CoreUtilities.IsCompactPlatform)
      name = StringLookup.GetString(29755);
    else if ((httpAuthentication & HttpAuthentication.Ntlm) != HttpAuthentication.None && !(CoreUtilities.IsCompactPlatform && !CoreUtilities.HasRuntimeType))
      name = StringLookup.GetString(29696);
    else if ((httpAuthentication & HttpAuthentication.Kerberos) != HttpAuthentication.None && !CoreUtilities.IsCompactPlatform)
      name = StringLookup.GetString(29745);
    else
      name = null;
    string userName = this.UserName;
    string password = this.Password;
    // An empty user name is treated as none, and a null password as empty.
    if (string.IsNullOrEmpty(userName))
      userName = null;
    if (password == null)
      password = "";
    if (name != null)
    {
      this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(29052), name, userName == null ? StringLookup.GetString(28952) : "");
      // The first token is produced with no server input; HandleAuthChallenge supplies later
      // server tokens.
      context = new SspiContext(name, Trace2.Native, this._host, TraceFlags.None, userName, password, null);
      byte[] authenticationStepMessage = context.GetNextToken(null, out completed);
      this.SetAuthorization(name, authenticationStepMessage);
      return name;
    }
    // Digest needs both a challenge and a user name. A missing user name throws RequestCanceled
    // rather than sending an empty credential.
    if (digestChallenge != null && (httpAuthentication & HttpAuthentication.Digest) != HttpAuthentication.None)
    {
      if (userName == null)
        throw new HttpException(StringLookup.GetString(28936), HttpExceptionStatus.RequestCanceled);
      context = null;
      completed = true;
      string digestResponse = new DigestMd5Authenticator(digestChallenge, this._scheme, false).BuildResponse(this.UserName, this.Password, this.Method, this._target, StringLookup.GetString(29168), true);
      name = StringLookup.GetString(28707);
      this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(29164), new object[0]);
      this._headers[StringLookup.GetString(30555)] = StringLookup.GetString(28715) + digestResponse;
      return name;
    }
    // When no scheme is usable, or the last branch lacks a user name, the method throws instead of
    // sending the request without credentials.
    if ((httpAuthentication & HttpAuthentication.Basic) == HttpAuthentication.None)
      throw new HttpException(StringLookup.GetString(29196), HttpExceptionStatus.RequestCanceled);
    if (userName == null)
      throw new HttpException(StringLookup.GetString(29064), HttpExceptionStatus.RequestCanceled);
    context = null;
    completed = true;
    // The user name and password are joined with the lookup separator and encoded as UTF-8;
    // SetAuthorization then Base64-encodes the result.
    byte[] credentials = Encoding.UTF8.GetBytes(userName + StringLookup.GetString(29297) + password);
    name = StringLookup.GetString(30602);
    this.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(29295), new object[0]);
    this.SetAuthorization(name, credentials);
    return name;
  }

  private BufferedStream BuildRequestHeaders()
  {
    // Runs for every attempt, so the expect-continue and body-sent state starts fresh each time.
    this._expectContinue = false;
    this._bodySent = false;
    if (this._body != null)
    {
      if (this._chunked)
        this._headers[StringLookup.GetString(29420)] = StringLookup.GetString(29338);
      else
        this._headers[StringLookup.GetString(29420)] = null;
      if (this._contentLength.HasValue)
        this._headers[StringLookup.GetString(29330)] = this._contentLength.ToString();
      // Expect-continue applies only to chunked or non-empty bodies. For example, a declared
      // length of 0 never waits for an interim reply.
      if (this._mayExpectContinue && this.Expect100Continue && (this._chunked || this._contentLength.GetValueOrDefault(0L) != 0L))
        this._expectContinue = true;
    }
    // The port is omitted on 443 for secure schemes and on 80 otherwise. For example, port 8080 is
    // formatted together with the host.
    bool defaultPort = this.IsSecure ? this._port == 443 : this._port == 80;
    if (defaultPort)
      this._headers[StringLookup.GetString(29315)] = this._host;
    else
      this._headers[StringLookup.GetString(29315)] = StringUtilities.Format(StringLookup.GetString(29374), new object[] { this._host, this._port });
    // The decompression, accept and connection headers are filled in only when the caller has not
    // set them.
    if (this._headers[StringLookup.GetString(29366)] == null && this.DecompressionMethods != DecompressionMethods.None)
      this._headers[StringLookup.GetString(29366)] = DecompressionExtensions.ToHeaderValue(this.DecompressionMethods);
    if (this._headers[StringLookup.GetString(29350)] == null && this.Accept != null)
      this._headers[StringLookup.GetString(29350)] = this.Accept;
    if (this._headers[StringLookup.GetString(29892)] == null)
      this._headers[StringLookup.GetString(29892)] = StringLookup.GetString(29945);
    string connection = this._headers[StringLookup.GetString(29892)];
    if (connection == null)
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(29531), new object[0]);
    else
      this.LogMessage(LogLevel.Debug, StringLookup.GetString(29868), StringLookup.GetString(29554), connection);
    BufferedStream target = new BufferedStream(16384);
    this.WriteHeaders(target, false);
    return target;
  }

  private void WriteHeaders(BufferedStream target, bool forLog)
  {
    // The writer is flushed but not disposed, because disposing a StreamWriter would also close
    // the target stream.
    StreamWriter writer = new StreamWriter(target, this._encoding);
    writer.NewLine = StringLookup.GetString(28511);
    writer.AutoFlush = false;
    writer.WriteLine(StringLookup.GetString(29465), this.Method, this._target, StringLookup.GetString(29453));
    // The host header is written right after the request line; the loop below skips it so it
    // appears only once.
    writer.WriteLine(StringLookup.GetString(28806), StringLookup.GetString(29315), this._headers[StringLookup.GetString(29315)]);
    bool sendExpect = this._expectContinue;
    this._headers.ForEachHeader(new Action<string, string>((name, value) =>
    {
      if (string.Equals(name, StringLookup.GetString(29315), StringComparison.OrdinalIgnoreCase))
        return;
      // If the caller's own header under this name already carries the token, it is used and no
      // separate expect line is appended.
      if (sendExpect && string.Equals(name, StringLookup.GetString(29485), StringComparison.OrdinalIgnoreCase))
      {
        writer.WriteLine(StringLookup.GetString(28806), name, value);
        if (HttpHeaders.ContainsToken(value, StringLookup.GetString(29478), StringComparison.OrdinalIgnoreCase, new char[] { ',' }))
          sendExpect = false;
        return;
      }
      if (forLog && string.Equals(name, StringLookup.GetString(30555), StringComparison.OrdinalIgnoreCase))
      {
        writer.WriteLine(StringLookup.GetString(28806), name, StringLookup.GetString(29657));
        return;
      }
      writer.WriteLine(StringLookup.GetString(28806), name, value);
    }));
    if (sendExpect)
      writer.WriteLine(StringLookup.GetString(29444));
    // The blank line ends the header block; AutoFlush is off, so nothing reaches the target until
    // the Flush.
    writer.WriteLine();
    writer.Flush();
  }

  /// <summary>
  /// Installed when a caller passes no check; it keeps credentials out of logs.
  /// </summary>
  private static bool DefaultLogCheck() => false;

  /// <summary>
  /// Installed by the constructor before any log writer is set; it also returns false.
  /// </summary>
  private static bool InitialLogCheck() => false;
}
