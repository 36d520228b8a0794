using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Rebex.Net
{
    /// <summary>
    /// Represents an error that occurred on a proxy socket.
    /// </summary>
    [Serializable]
    class ProxySocketException : ProxyExceptionBase
    {
        /// <summary>
        /// Gets a proxy status code that classifies the error.
        /// </summary>
        /// <value>One of the <see cref="T:Rebex.Net.ProxySocketExceptionStatus" />  values.</value>
        /// <remarks>
        /// Applications can use the <b>Status</b> property to find out the general cause of a problem with
        /// the proxy.
        /// </remarks>
        public ProxySocketExceptionStatus Status
        {
            get
            {
                // The status lives in the exception's Data dictionary, so it travels with the
                // exception through serialization; a missing or non-status entry reads as
                // UnclassifiableError.
                object obj = base.Data[(object)StringLookup.GetString(19692)];
                if (!(obj is ProxySocketExceptionStatus))
                {
                    return ProxySocketExceptionStatus.UnclassifiableError;
                }
                return (ProxySocketExceptionStatus)obj;
            }
            set
            {
                base.Data[(object)StringLookup.GetString(19692)] = value;
                // Every status change refreshes ErrorKind, so the two can never disagree.
                UpdateErrorKind();
            }
        }
        /// <summary>
        /// Gets the error code that is associated with this error; otherwise, 0 if there is no
        /// known error code associated with this exception.
        ///  </summary>
        /// <returns>An error code that indicates there is an error with the proxy.</returns>
        public int ErrorCode
        {
            get
            {
                // A missing or non-int entry reads as 0, meaning no known error code.
                object obj = base.Data[(object)StringLookup.GetString(19680)];
                if (!(obj is int))
                {
                    return 0;
                }
                return (int)obj;
            }
            set
            {
                base.Data[(object)StringLookup.GetString(19680)] = value;
            }
        }
        /// <summary>
        /// Internal. Initializes a new instance of the ProxySocketException class with serialized data.
        /// </summary>
        protected ProxySocketException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Internal. Initializes a new instance of the ProxySocketException class with the specified message, status, error code and inner exception.
        /// </summary>
        internal ProxySocketException(string message, ProxySocketExceptionStatus status, int nErrorCode, Exception innerException)
            : base(message, innerException)
        {
            Status = status;
            ErrorCode = nErrorCode;
        }

        /// <summary>
        /// Internal. Initializes a new instance of the ProxySocketException class with the specified message, status and error code.
        /// </summary>
        internal ProxySocketException(string message, ProxySocketExceptionStatus status, int nErrorCode)
            : base(message)
        {
            Status = status;
            ErrorCode = nErrorCode;
        }

        /// <summary>
        /// Initializes a new instance of the ProxySocketException class with the specified message and status.
        /// </summary>
        public ProxySocketException(string message, ProxySocketExceptionStatus status)
            : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// Initializes a new instance of the ProxySocketException class with the specified message, status and inner exception.
        /// </summary>
        public ProxySocketException(string message, ProxySocketExceptionStatus status, Exception innerException)
            : base(message, innerException)
        {
            Status = status;
        }

        /// <summary>
        /// Initializes a new instance of the ProxySocketException class from a socket error.
        /// </summary>
        public ProxySocketException(SocketException innerException)
            : this(GetSocketErrorMessage(innerException), ParseSocketErrorCode(innerException), innerException)
        {
            // The chained constructor leaves ErrorCode at 0, so the socket's own code is copied in
            // here.
            ErrorCode = NetworkHelper.ErrorCode(innerException);
        }

        internal ProxySocketException(SocketException innerException, ProxySocketExceptionStatus status)
            : this(GetSocketErrorMessage(innerException), status, innerException)
        {
            ErrorCode = NetworkHelper.ErrorCode(innerException);
        }

        /// <summary>
        /// Windows Sockets codes for unreachable, refused, down or timed-out peers all map to
        /// ConnectFailure; any code not listed becomes the generic SocketError.
        /// </summary>
        private static ProxySocketExceptionStatus ParseSocketErrorCode(SocketException innerException)
        {
            switch (NetworkHelper.ErrorCode(innerException))
            {
                case 10051: // ENETUNREACH = 10051
                case 10061: // ECONNREFUSED = 10061
                case 10064: // EHOSTDOWN = 10064
                case 10060: // ETIMEDOUT = 10060
                case 10065: // EHOSTUNREACH = 10065
                    return ProxySocketExceptionStatus.ConnectFailure;
                case 10053: // ECONNABORTED = 10053
                    return ProxySocketExceptionStatus.ConnectionClosed;
                case 10057: // ENOTCONN = 10057
                    return ProxySocketExceptionStatus.NotConnected;
                default:
                    return ProxySocketExceptionStatus.SocketError;
            }
        }

        /// <summary>
        /// Retrieves short error message for <see cref="T:System.Net.Sockets.SocketException" />.
        /// </summary>
        public static string GetSocketErrorMessage(SocketException innerException)
        {
            return NetworkHelper.GetErrorMessage(innerException);
        }

        private void UpdateErrorKind()
        {
            // Several detailed statuses collapse into one coarser kind, such as ReceiveFailure and
            // ServerProtocolViolation both becoming ProtocolViolation.
            ErrorCode3 kind;
            switch (Status)
            {
                case ProxySocketExceptionStatus.ConnectFailure:
                case ProxySocketExceptionStatus.NotConnected:
                    kind = ErrorCode3.ConnectFailure;
                    break;
                case ProxySocketExceptionStatus.ConnectionClosed:
                    kind = ErrorCode3.ConnectionClosed;
                    break;
                case ProxySocketExceptionStatus.SocketError:
                    kind = ErrorCode3.SocketError;
                    break;
                case ProxySocketExceptionStatus.NameResolutionFailure:
                case ProxySocketExceptionStatus.ProxyNameResolutionFailure:
                    kind = ErrorCode3.NameResolutionFailure;
                    break;
                case ProxySocketExceptionStatus.ProtocolError:
                    kind = ErrorCode3.ProtocolError;
                    break;
                case ProxySocketExceptionStatus.ReceiveFailure:
                case ProxySocketExceptionStatus.ServerProtocolViolation:
                    kind = ErrorCode3.ProtocolViolation;
                    break;
                case ProxySocketExceptionStatus.AsyncError:
                    kind = ErrorCode3.AsyncError;
                    break;
                case ProxySocketExceptionStatus.SendRetryTimeout:
                    kind = ErrorCode3.Timeout;
                    break;
                case ProxySocketExceptionStatus.UnclassifiableError:
                default:
                    kind = ErrorCode3.Unknown;
                    break;
            }
            ErrorKind = kind;
        }
    }
    /// <summary>
    /// Represents a port range.
    /// </summary>
    [Serializable]
    class PortRange
    {
        /// <summary>
        /// One lock guards the shared recent-port history for all ranges; _next is per instance but
        /// is also only changed under this lock.
        /// </summary>
        private static readonly object _sync = new object();
        public static readonly PortRange Any = new PortRange();
        private int _min;
        private int _max;
        /// <summary>
        /// _next is not serialized, so it starts at 0 after deserialization and NextPort resets it
        /// to _min before first use.
        /// </summary>
        [NonSerialized]
        private int _next;
        /// <summary>
        /// Ring buffer of the last 1024 ports handed out by any range, used to avoid reusing a port
        /// soon after it was given out.
        /// </summary>
        private static int[] _recent;
        private static int _offset;
        private static Random _random;
        private int NextPort()
        {
            // A range of 0 to 0 is Any; port 0 lets the system choose a port.
            if (_min == 0 && _max == 0)
            {
                return 0;
            }
            object sync = _sync;
            bool lockTaken = false;
            int result;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                if (_recent == null)
                {
                    _random = new Random();
                    _recent = new int[1024];
                }
                // Brings _next back into the range after it runs past _max or was never set.
                if (_next > _max || _next < _min)
                {
                    _next = _min;
                }
                int num = _next;
                if (_min != _max)
                {
                    int num2 = checked(_max + 1 - _min);
                    int num3 = 0;
                    // Starts with the sequential candidate and, if it was handed out recently,
                    // tries up to 32 random ports in the range; after 32 misses the last pick is
                    // used even if it is recent. Example: for 5000 to 5099, num2 is 100 and a pick
                    // is 5000 plus a value from 0 to 99.
                    while (num3 < 32 && Array.IndexOf(_recent, num) >= 0)
                    {
                        num = checked(_min + _random.Next() % num2);
                        num3++;
                    }
                }
                // The next call starts just after the chosen port, even when it was picked at
                // random.
                _next = checked(num + 1);
                _recent[_offset] = num;
                _offset = (_offset + 1) % _recent.Length;
                result = num;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(sync);
                }
            }
            return result;
        }
        private int NextPortAfter(int port)
        {
            if (_min == 0 && _max == 0)
            {
                return 0;
            }
            object sync = _sync;
            bool lockTaken = false;
            int result;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                if (_recent == null)
                {
                    _random = new Random();
                    _recent = new int[1024];
                }
                // Wraps from _max back to _min, so repeated calls walk the whole range in a
                // circle.
                port = ((port == _max) ? _min : checked(port + 1));
                _recent[_offset] = port;
                _offset = (_offset + 1) % _recent.Length;
                result = port;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(sync);
                }
            }
            return result;
        }
        internal void BindToAvailablePort(Socket socket, IPAddress address)
        {
            // Example: 5000 to 5009 gives 10. For Any, 0 to 0 gives 1, a single bind to port 0.
            int count = checked(_max + 1 - _min);
            // Single ports and ranges over 32 get at most 128 picks, which may repeat or skip
            // ports; ranges of 2 to 32 ports are walked in order from one start, so each port is
            // tried exactly once.
            if (count == 1 || count > 32)
            {
                int attempts = Math.Min(count, 128);
                while (attempts-- > 0)
                {
                    if (TryBind(socket, address, NextPort()))
                    {
                        return;
                    }
                }
            }
            else
            {
                int first = NextPort();
                int port = first;
                do
                {
                    if (TryBind(socket, address, port))
                    {
                        return;
                    }
                    port = NextPortAfter(port);
                }
                while (port != first);
            }
            // Reached only when every try failed with address-in-use.
            throw new ProxySocketException(StringLookup.GetString(19606), ProxySocketExceptionStatus.ConnectFailure);
        }
        private bool TryBind(Socket socket, IPAddress address, int num)
        {
            try
            {
                socket.Bind(new IPEndPoint(address, num));
                return true;
            }
            catch (SocketException ex)
            {
                // Only 10048, address in use, means try another port; any other bind error ends
                // the search.
                if (NetworkHelper.ErrorCode(ex) != 10048)
                {
                    throw new ProxySocketException(ex);
                }
            }
            return false;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="!:PortRange" /> class that represents any port.
        /// </summary>
        private PortRange()
        {
            _min = 0;
            _max = 0;
            _next = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="!:PortRange" /> class with the specified <see cref="P:Rebex.Net.PortRange.Min" /> and <see cref="P:Rebex.Net.PortRange.Max" /> port value.
        /// </summary>
        public PortRange(int min)
            : this(min, min)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="!:PortRange" /> class with the specified <see cref="P:Rebex.Net.PortRange.Min" /> and <see cref="P:Rebex.Net.PortRange.Max" /> values.
        /// </summary>
        public PortRange(int min, int max)
        {
            // Both ends must be valid TCP ports from 1 to 65535 with min not above max; 0 is kept
            // for the private Any range.
            if (min < 1 || min > 65535)
            {
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(19805), (object)min, StringLookup.GetString(29674));
            }
            if (max < 1 || max > 65535)
            {
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(19797), (object)max, StringLookup.GetString(29674));
            }
            if (min > max)
            {
                throw new ArgumentException(StringLookup.GetString(19789), StringLookup.GetString(19805));
            }
            _min = min;
            _max = max;
            _next = min;
        }
        /// <summary>
        /// Returns the formatted port range.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String" /> containing the formatted port range.
        /// </returns>
        public override string ToString()
        {
            // Only Any has _min 0, since the public constructors reject 0.
            if (_min == 0)
            {
                return StringLookup.GetString(19832);
            }
            if (_min == _max)
            {
                return _min.ToString(CultureInfo.InvariantCulture);
            }
            string t = StringLookup.GetString(19828);
            object[] array = new object[2]
            {
                _min,
                _max
            };
            return StringUtilities.Format(t, array);
        }
    }
}
