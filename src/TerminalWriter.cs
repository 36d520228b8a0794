/// <summary>
/// Translates output bytes for an SSH terminal while tracking the cursor column and row. The nested
/// TerminalStream is the write-only Stream exposed as Writer, and each write goes to ProcessBytes.
/// Until SetTerminal supplies a terminal type, bytes pass straight through. After that, tabs, line
/// feeds, backspace, delete, form feed and escape are translated, and output wraps at the column
/// count. The cursor methods emit escape strings and update the same column/row state. Row tracking
/// is off while row is 0, its initial value, and starts once HomeCursor sets it to 1.
/// </summary>
internal class TerminalWriter {
    private readonly ISshSession session;
    private System.IO.Stream outputStream;
    private System.IO.Stream writer;
    private string terminalType;
    private int columns;
    private int rows;
    private int column;
    /// <summary>
    /// Zero means row tracking is off; form feed sets it back to 0.
    /// </summary>
    private int row;
    private int savedColumn;
    private int savedRow;

    public System.IO.Stream Writer {
        get {
            return writer;
        }
    }

    public string TerminalType {
        get {
            return terminalType;
        }
    }

    public TerminalWriter(ISshSession session) {
        column = 1;
        row = 0;
        this.session = session;
        writer = new TerminalStream(this);
    }

    private void WriteRaw(byte[] buffer, int offset, int count) {
        System.IO.Stream stream = outputStream;
        if (stream == null) {
            // The session's output stream is fetched on the first write and reused afterwards.
            outputStream = stream = session.GetOutputStream();
        }
        stream.Write(buffer, offset, count);
    }

    private void CloseOutput() {
        System.IO.Stream stream = outputStream;
        if (stream != null) {
            stream.Close();
        }
    }

    private void WriteBuffer(System.IO.MemoryStream buffer) {
        if (buffer.Length == 0L) {
            return;
        }
        // GetBuffer can be longer than the data, so only Length bytes are written.
        WriteRaw(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private void WriteAscii(string text) {
        if (text.Length == 0) {
            return;
        }
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
        WriteRaw(bytes, 0, bytes.Length);
    }

    public void SetTerminal(string terminalType, int columns, int rows) {
        this.terminalType = terminalType;
        this.columns = columns;
        this.rows = rows;
    }

    public void ProcessBytes(byte[] buffer, int offset, int count) {
        if (count == 0) {
            return;
        }
        // With no terminal type, bytes pass through untouched and column/row are not updated.
        if (terminalType == null) {
            WriteRaw(buffer, offset, count);
            return;
        }
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        for (int index = 0; index < count; index++) {
            byte value = buffer[offset + index];
            bool lineFeed = false;
            switch (value) {
            // A tab becomes four spaces: three are written here, and the fourth goes through the
            // normal path below because value is set to 32. Column therefore advances by 3 plus
            // the usual 1, or wraps.
            case 9:
                output.WriteByte(32);
                output.WriteByte(32);
                output.WriteByte(32);
                column += 3;
                value = 32;
                break;
            case 13:
                column = 1;
                output.WriteByte(13);
                continue;
            case 10:
            // Line feed and vertical tab both end the line. Only vertical tab is written as a bare
            // 10, without the 13 added below.
            case 11:
                lineFeed = true;
                break;
            case 12:
                column = 1;
                // Form feed switches row tracking off by setting row to 0.
                row = 0;
                output.WriteByte(12);
                continue;
            case 8:
                MoveCursor(output, -1);
                continue;
            case 127:
                EraseBack(output);
                continue;
            case 27:
                // Escape is sent as a space, so escape sequences in the data are not passed
                // through.
                value = 32;
                break;
            }
            if (!lineFeed) {
                output.WriteByte(value);
                // Other control bytes are written but do not move the column.
                if (value < 32) {
                    continue;
                }
                // A printable byte advances the column. At the last column it is followed by a
                // carriage return and line feed instead; with 80 columns, the byte written at
                // column 80 triggers the wrap.
                if (column < columns) {
                    column++;
                    continue;
                }
            }
            column = 1;
            // Row only advances while tracking is on and the cursor is above the last row; at the
            // bottom it stays at rows.
            if (row > 0 && row < rows) {
                row++;
            }
            if (value != 11) {
                output.WriteByte(13);
            }
            output.WriteByte(10);
        }
        WriteRaw(output.GetBuffer(), 0, (int)output.Length);
    }

    public void HomeCursor() {
        WriteAscii(StringLookup.GetString(116224));
        // Column and row become 1, so row tracking starts from the top line.
        column = 1;
        row = 1;
    }

    public void SaveCursor() {
        WriteAscii(StringLookup.GetString(116283));
        // Saves the tracked position together with the terminal-side save sequence, so
        // RestoreCursor can reset both.
        savedColumn = column;
        savedRow = row;
    }

    public void RestoreCursor() {
        column = savedColumn;
        row = savedRow;
        WriteAscii(StringLookup.GetString(116279));
    }

    public void ResetTerminal() {
        WriteAscii(StringLookup.GetString(116275));
    }

    public void EraseBack() {
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        EraseBack(output);
        WriteBuffer(output);
    }

    public void MoveCursor(int delta) {
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        MoveCursor(output, delta);
        WriteBuffer(output);
    }

    public void MoveCursorBack(int delta) {
        MoveCursor(-delta);
    }

    private void AppendAscii(System.IO.MemoryStream output, string text) {
        for (int i = 0; i < text.Length; i++) {
            output.WriteByte((byte)text[i]);
        }
    }

    private void EraseBack(System.IO.MemoryStream output) {
        // Within a line, one sequence is emitted and column drops by 1. On row 1 at column 1
        // nothing happens. Otherwise the cursor moves up one line and forward columns-1 (79 for 80
        // columns, landing on column 80), and column is set to the last column.
        if (column > 1) {
            AppendAscii(output, StringLookup.GetString(116270));
            column--;
            return;
        }
        if (row == 1) {
            return;
        }
        AppendAscii(output, StringLookup.GetString(116266));
        AppendAscii(output, StringLookup.GetString(116262) + (columns - 1) + StringLookup.GetString(30269));
        AppendAscii(output, StringLookup.GetString(116259));
        column = columns;
        // Row is only decremented while tracking is on.
        if (row > 1) {
            row--;
        }
    }

    private void MoveCursor(System.IO.MemoryStream output, int delta) {
        if (delta == 0) {
            return;
        }
        // A single step back within the line uses a plain backspace byte.
        if (delta == -1 && column > 1) {
            output.WriteByte(8);
            column--;
            return;
        }
        // Converts the cursor to a 0-based linear position. With 80 columns, row 2, column 5 and
        // delta -10, the position is 4 + 80 - 10 = 74, which maps to row 1, column 75.
        int position = column - 1;
        position += (row - 1) * columns;
        position += delta;
        int size;
        // Clamping to the screen (columns * rows cells) only happens while rows are tracked.
        if (row > 0) {
            size = columns * rows;
            if (position < 0) {
                position = 0;
            }
            if (position >= size) {
                position = size - 1;
            }
        }
        int newRow, newColumn;
        if (position >= 0) {
            newRow = position / columns + 1;
            newColumn = position % columns + 1;
        } else {
            // When row is 0, the position can go negative. For column 5, 80 columns and delta -10,
            // the position is -86, giving newRow = -1 (integer division truncates) and newColumn =
            // 80 - 85 % 80 = 75, so one line up is emitted.
            newRow = position / columns;
            newColumn = columns - -(position + 1) % columns;
        }
        int columnDelta = newColumn - column;
        int rowDelta = newRow - row;
        column = newColumn;
        // While row tracking is off, row stays 0 and only column follows the move.
        if (row > 0) {
            row = newRow;
        }
        // The vertical move is emitted first, then the horizontal one. Moves of more than one line
        // use a counted sequence.
        if (rowDelta < -1) {
            AppendAscii(output, StringLookup.GetString(116262) + (-rowDelta) + StringLookup.GetString(116256));
        } else if (rowDelta == -1) {
            AppendAscii(output, StringLookup.GetString(116266));
        } else if (rowDelta == 1) {
            // Moving down one line to column 1 uses a single sequence and returns, skipping any
            // column move.
            if (newColumn == 1) {
                AppendAscii(output, StringLookup.GetString(28511));
                return;
            }
            AppendAscii(output, StringLookup.GetString(116446));
        } else if (rowDelta > 1) {
            AppendAscii(output, StringLookup.GetString(116262) + rowDelta + StringLookup.GetString(116442));
        }
        // Column moves use a counted sequence for more than one step, and a backspace byte for one
        // step back.
        if (columnDelta < -1) {
            AppendAscii(output, StringLookup.GetString(116262) + (-columnDelta) + StringLookup.GetString(116440));
            return;
        }
        if (columnDelta == -1) {
            output.WriteByte(8);
            return;
        }
        if (columnDelta == 1) {
            AppendAscii(output, StringLookup.GetString(116438));
            return;
        }
        if (columnDelta > 1) {
            AppendAscii(output, StringLookup.GetString(116262) + columnDelta + StringLookup.GetString(30269));
        }
    }

    /// <summary>
    /// Write-only adapter: reading, seeking, Length and Position all throw NotSupportedException.
    /// </summary>
    private class TerminalStream : StreamBase {
        private bool disposed;
        private readonly TerminalWriter owner;

        public TerminalStream(TerminalWriter owner) {
            this.owner = owner;
        }

        public override bool CanRead {
            get {
                return false;
            }
        }

        public override bool CanSeek {
            get {
                return false;
            }
        }

        public override bool CanWrite {
            get {
                return true;
            }
        }

        /// <summary>
        /// Nothing is buffered here; each Write is passed to the owner's raw output within
        /// ProcessBytes.
        /// </summary>
        public override void Flush() {
        }

        public override long Length {
            get {
                throw new System.NotSupportedException();
            }
        }

        public override long Position {
            get {
                throw new System.NotSupportedException();
            }
            set {
                throw new System.NotSupportedException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            throw new System.NotSupportedException();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin) {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            // Writes after release throw instead of reaching the owner.
            if (disposed) {
                throw new System.ObjectDisposedException(StringLookup.GetString(39402));
            }
            owner.ProcessBytes(buffer, offset, count);
        }

        protected override void ReleaseResources() {
            // Releasing the stream also closes the owner's session output stream, if it was ever
            // opened.
            disposed = true;
            owner.CloseOutput();
        }
    }
}
