using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Rebex.Net
{
    /// <summary>
    /// Provides buffered reader from the internally owned socket. Supports timeouts (unlike StreamReader).
    /// </summary>
    internal class SocketReader : TextReader, ITimedStream
    {
        /// <summary>
        /// _buffer[_offset.._total) holds bytes received but not yet consumed; the buffer is empty
        /// when _offset &gt;= _total.
        /// </summary>
        private readonly ITimedStream _socket;
        private readonly HttpClientBase _client;
        private readonly byte[] _buffer;
        private int _offset;
        private int _total;
        private bool _closed;
        private bool _detached; // detached holds umanaged (explicitly unclosed) socket

        /// <summary>
        /// Gets or sets the amount of time a <see cref="SocketReader"/> will wait to receive data once a read operation is initiated. 
        /// </summary>
        public int Timeout
        {
            get { return _socket.Timeout; }
            set { _socket.Timeout = value; }
        }

        /// <summary>
        /// Creates a new instance of the <b>SocketReader</b> class.
        /// </summary>
        /// <param name="socket">Underlying socket - reflecting its ownership change in case it wants to do something with it.</param>
        internal SocketReader(ITimedStream socket, HttpClientBase client)
        {
            _socket = socket;
            _client = client;
            _buffer = new byte[2048];
        }

        /// <summary>
        /// Returns the socket together with its unread buffered bytes. After this the reader
        /// reports end of data and no longer closes the socket.
        /// </summary>
        internal ITimedStream Detach(out System.ArraySegment<byte> bufferedData)
        {
            bufferedData = new System.ArraySegment<byte>(_buffer, _offset, _total - _offset);
            _offset = _total = 0;
            _closed = _detached = true;
            return _socket;
        }

        private int ReceiveFromSocket(byte[] buffer, int offset, int count)
        {
            if (_closed)
            {
                _client.ThrowIfCancelled();
                return 0;
            }
            // The client timeout is in milliseconds and Poll takes microseconds, so 30000 ms
            // becomes 30,000,000. Overflow occurs above about 2147 seconds.
            int timeout = _client.Timeout;
            if (timeout > 0)
            {
                _client.ThrowIfCancelled();
                if (!_socket.Poll(_client.Timeout * 1000))
                {
                    throw new HttpException(StringLookup.GetString(31177), HttpExceptionStatus.Timeout);
                }
            }
            _client.ThrowIfCancelled();
            int received = _socket.Receive(buffer, offset, count);
            if (received > 0)
            {
                _client.LogBytes(LogLevel.Verbose, StringLookup.GetString(29868), StringLookup.GetString(31215), buffer, offset, received);
                return received;
            }
            _client.LogMessage(LogLevel.Verbose, StringLookup.GetString(29868), StringLookup.GetString(31200), new object[0]);
            CloseSocket();
            return received;
        }

        /// <summary>
        /// Blocks until some data is available.
        /// </summary>
        /// <returns>True if the data available, False if the remote endpoint does not send any more data.</returns>
        public bool EnsureData(bool wait)
        {
            // true waits without limit (-1), false waits 0, which only checks whether data is
            // available.
            return EnsureData(wait ? -1 : 0);
        }

        /// <summary>
        /// Blocks until some data is available.
        /// </summary>
        /// <returns>True if the data available, False if the remote endpoint does not send any more data.</returns>
        public bool EnsureData(int timeout)
        {
            // A negative timeout skips the poll and blocks in the receive.
            if (timeout >= 0 && !Poll(timeout * 1000))
            {
                return false;
            }
            if (_offset >= _total)
            {
                // The buffer is refilled only when it is fully consumed, so no bytes are
                // overwritten.
                _offset = 0;
                _total = ReceiveFromSocket(_buffer, 0, _buffer.Length);
            }
            return _total > _offset;
        }

        /// <summary>
        /// Reads the next character from the text reader and advances the character position by one character.
        /// </summary>
        /// <returns>
        /// The next character from the text reader, or -1 if no more characters are available.
        /// </returns>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        public override int Read()
        {
            // blokuje dokud neni neco k dispozici
            if (!EnsureData(true))
            {
                // neni - konec. EOF.
                return -1;
            }

            var b = _buffer[_offset];
            _offset += 1;
            return b;
        }

        /// <summary>
        /// Reads the next character without changing the state of the reader or the character position. 
        /// A subsequent call to Peek or Read will return the same character.
        /// </summary>
        /// <returns>
        /// An integer representing the next character to be read, or -1 if no more characters are available.
        /// </returns>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        public override int Peek()
        {
            if (!EnsureData(true))
            {
                return -1;
            }
            return _buffer[_offset];
        }

        /// <summary>
        /// Determines whether data can be read within the given time.
        /// </summary>
        /// <param name="microseconds">The time to wait, in microseconds.</param>
        public bool Poll(int microseconds)
        {
            // A closed reader reports itself readable, so the next receive returns 0 at once
            // instead of waiting.
            if (_closed)
            {
                return true;
            }
            if (_offset < _total)
            {
                return true;
            }
            _client.ThrowIfCancelled();

            return _socket.Poll(microseconds);
        }

        /// <summary>
        /// Reads the data from buffered socket.
        /// Supports timeouts (to be used instead of socket.Receive).
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count)
        {
            // Buffered bytes are returned first; only when none are buffered is the socket read,
            // once, so this returns what has arrived instead of waiting for count bytes.
            int total = 0;
            if (_offset < _total)
            {
                // prenest co se da z vnitrni fronty
                int fetched = System.Math.Min(_total - _offset, count);
                System.Array.Copy(_buffer, _offset, buffer, offset, fetched);
                total += fetched;
                offset += fetched;
                _offset += fetched;
                count -= fetched;
            }

            while (count > 0 && total == 0)
            {
                var got = ReceiveFromSocket(buffer, offset, count);
                if (got == 0)
                {
                    break;
                }
                total += got;
                offset += got;
                count -= got;
            }

            return total;
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            _client.ThrowIfCancelled();
            return _socket.Send(buffer, offset, count);
        }

        public bool IsClosed
        {
            get { return _closed; }
        }

        /// <summary>
        /// Closes the socket.
        /// </summary>
        public override void Close()
        {
            base.Close();
            CloseSocket();
        }

        public void Shutdown()
        {
            Close();
        }

        private void CloseSocket()
        {
            _closed = true;
            // A detached socket now belongs to the caller and is not closed here.
            if (!_detached)
            {
                _socket.Close();
            }
        }
    }
}
