/*
 * Runs the server side of an SCP copy over an authenticated session: it stores incoming files and
 * directories in the file system (sink mode) or sends existing ones out (source mode). Execute
 * reads the option flags and the single path argument, resolves the path against the session's
 * current directory, then hands off to ReceiveItems or SendItems. Receiving reads protocol lines
 * one at a time through ProcessLine, and ReceiveFile copies each announced byte count; sending
 * walks items through SendItem and SendFile. Both directions share currentPath, depth, the
 * timestamp fields and one 8192-byte buffer, and every status is a single byte, followed by a text
 * line when the byte is nonzero.
 */
using System;
using Rebex.IO;

/// <summary>
/// SCP server state (once authenticated).
/// </summary>
internal class ScpSink : TerminalSessionBase
{
    /// <summary>
    /// Taken from the session; every lookup, create, open and timestamp change goes through this
    /// file system.
    /// </summary>
    private readonly IFileSystem fileSystem;
    private readonly PathSyntax pathSyntax;
    /// <summary>
    /// The primary and alternate separators of the path syntax; IsValidName rejects any name that
    /// contains one.
    /// </summary>
    private readonly char[] separatorChars;
    private readonly char[] invalidChars;
    /// <summary>
    /// In source mode, a '?' or '*' in the resolved path splits it into a directory and a file
    /// mask.
    /// </summary>
    private readonly char[] wildcardChars;
    /// <summary>
    /// Starts as the session's current directory and is made absolute by Execute; while receiving,
    /// D and E lines then move it into and out of directories.
    /// </summary>
    private string currentPath;
    /// <summary>
    /// Null when the path has no wildcard; SendItems also uses a non-null mask to mean that only a
    /// directory's contents are sent, not the directory itself.
    /// </summary>
    private string fileMask;
    /// <summary>
    /// Shared by ReceiveFile and SendFile; every read and write is capped at its length.
    /// </summary>
    private readonly byte[] buffer;
    /// <summary>
    /// Count of open directory levels: raised by D lines (receiving) or directory headers (sending)
    /// and lowered at their end; while receiving, an E at zero ends the loop.
    /// </summary>
    private int depth;
    private readonly CommandLineParser commandLine;
    private bool preserveTimes;
    private bool targetIsDirectory;
    private bool recursive;
    /// <summary>
    /// Set by a T line and cleared only after a file has been fully written and given those times,
    /// so a T line applies to the next completed file.
    /// </summary>
    private bool hasTimes;
    private DateTime modifiedTime;
    private DateTime accessedTime;
    /// <summary>
    /// Set from a session environment variable; it shifts timestamps by one hour when they fall in
    /// local daylight saving time, adding the hour on receive and subtracting it on send.
    /// </summary>
    private bool legacyTimes;

    /// <summary>
    /// Rejects null or empty names, one looked-up name outright, and any name containing invalid or
    /// separator characters. A second looked-up name is accepted only when allowCurrent is true, so
    /// D lines may use it but C lines may not.
    /// </summary>
    private bool IsValidName(string name, bool allowCurrent)
    {
        // the name is null or empty
        if (name == null || name.Length == 0)
            return false;

        if (name == StringLookup.GetString(18389))
            return allowCurrent;

        if (name == StringLookup.GetString(48700))
            return false;

        // invalid characters are not allowed
        if (name.IndexOfAny(invalidChars) >= 0)
            return false;

        // slashes are not valid either
        if (name.IndexOfAny(separatorChars) >= 0)
            return false;

        // the rest is OK
        return true;
    }

    /// <summary>
    /// Initializes a new instance of the ScpSink class.
    /// </summary>
    public ScpSink(ISshSession session, CommandLineParser arguments)
        : base(session)
    {
        fileSystem = session.FileSystem;

        // path syntax for current file system
        pathSyntax = fileSystem.GetPathSyntax();
        // Relative path arguments are later combined with this directory.
        currentPath = session.CurrentDirectory;

        // data transfer buffer
        buffer = new byte[8192];
        commandLine = arguments;

        // check if the date and time semantics should be changed
        string value;
        // If the key is absent, value stays null, and the null check below then keeps legacyTimes
        // false.
        session.Environment.TryGetValue(StringLookup.GetString(130619), out value);
        if (value != null && value.StartsWith(StringLookup.GetString(130608)))
        {
            legacyTimes = true;
        }

        separatorChars = new char[] { pathSyntax.Separator, pathSyntax.AltSeparator };
        invalidChars = pathSyntax.GetInvalidChars();
        wildcardChars = new char[] { '?', '*' };
    }

    /// <summary>
    /// Each option is a presence check: a non-null value from FindOptionValue means the flag was
    /// given. Any exception not handled lower down is reported, sets exit status 1 and sends a
    /// fatal status 2.
    /// </summary>
    protected override void Execute()
    {
        try
        {
            // parse the mode options
            bool sinkMode = commandLine.FindOptionValue(StringLookup.GetString(130601)) != null;
            bool sourceMode = commandLine.FindOptionValue(StringLookup.GetString(130599)) != null;
            preserveTimes = commandLine.FindOptionValue(StringLookup.GetString(130597)) != null;

            targetIsDirectory = commandLine.FindOptionValue(StringLookup.GetString(130595)) != null;
            recursive = commandLine.FindOptionValue(StringLookup.GetString(124223)) != null;

            // exactly one of the modes must be activated
            if (sinkMode == sourceMode)
            {
                // Status 2 is fatal to the transfer; the exit status of 1 tells the session the
                // command failed.
                SetExitStatus(1);
                if (!sinkMode)
                    SendStatus(2, null, StringLookup.GetString(130593));
                else
                    SendStatus(2, null, StringLookup.GetString(130809));
                return; // SCP_RC_ERROR | SCP_E_USAGE
            }

            // parse the path argument
            if (commandLine.Arguments.Count > 1)
            {
                SetExitStatus(1);
                SendStatus(2, null, StringLookup.GetString(130701));
                return; // SCP_RC_ERROR | SCP_E_USAGE
            }
            if (commandLine.Arguments.Count == 0)
            {
                SetExitStatus(1);
                SendStatus(2, null, StringLookup.GetString(130723));
                return; // SCP_RC_ERROR | SCP_E_USAGE
            }
            string path = commandLine.Arguments[0];

            // forbid some specific characters
            if (path.IndexOfAny(invalidChars) >= 0)
            {
                SetExitStatus(1);
                SendStatus(2, null, StringLookup.GetString(48535));
                return; // SCP_RC_ERROR | SCP_E_USAGE
            }

            // make the path absolute
            currentPath = pathSyntax.Combine(currentPath, path);

            ItemInfo item;
            if (sinkMode)
            {
                // A target that is not an existing directory is taken to name a file, so the parent
                // is used as the directory to receive into; a recursive target with a '/' is made.
                if (!recursive || path.IndexOf('/') < 0)
                {
                    // does the target directory exist?
                    item = fileSystem.GetItemInfo(currentPath);

                    if (item == null || item.ItemType != Rebex.IO.ItemType.Directory)
                        currentPath = pathSyntax.Combine(currentPath, StringLookup.GetString(48700));
                }

                // check the target directory
                item = fileSystem.GetItemInfo(currentPath);
                // When creation fails, the file system's message is sent back together with the
                // target path.
                if (item == null)
                {
                    // non-existent directories are created
                    try
                    {
                        fileSystem.CreateDirectory(currentPath);
                    }
                    catch (ErrorCodeException ex)
                    {
                        SetExitStatus(1);
                        SendStatus(2, currentPath, ex.Message);
                        return;
                    }
                }
                else if (item.ItemType != Rebex.IO.ItemType.Directory)
                {
                    // An existing item that is not a directory cannot receive files.
                    SetExitStatus(1);
                    SendStatus(2, null, StringLookup.GetString(130884));
                    return;
                }

                // Reached only after currentPath names an existing or newly created directory.
                ReceiveItems();
            }
            else
            {
                // source mode, the client wants us to send one or many files, path can be:
                // a) /path/to/destination/
                // b) /path/to/archive.zip
                // c) /path/to/* --> multiple files
                //
                if (path.EndsWith(StringLookup.GetString(130930)) || path.EndsWith(StringLookup.GetString(130927)))
                    currentPath += StringLookup.GetString(130930);

                // does the wildcard appear in the file name?
                int index = currentPath.LastIndexOfAny(wildcardChars);
                if (index >= 0)
                {
                    index = currentPath.LastIndexOf('/');
                    fileMask = currentPath.Substring(index + 1);
                    currentPath = currentPath.Substring(0, index);
                    targetIsDirectory = true;
                }
                else
                {
                    fileMask = null;
                }

                SendItems();
            }
        }
        catch (Exception ex)
        {
            // The error is logged first, then the exit status is set, and finally the client gets
            // a fatal status line.
            ReportError(ex);
            SetExitStatus(1);
            SendStatus(2, null, StringLookup.GetString(130923));
        }
    }

    /// <summary>
    /// The first zero byte tells the client the server is ready. The loop ends when input runs out
    /// (ReadLine returns null) or when ProcessLine returns false.
    /// </summary>
    private void ReceiveItems()
    {
        SendStatus(0, null, null);

        while (true)
        {
            string line = ReadLine();
            if (line == null)
                return;
            if (!ProcessLine(line))
                break;
        }
    }

    /// <summary>
    /// Expects a command character, four mode characters, a space, a size, a space and a name. For
    /// example, "C0644 1234 a.txt" gives {"0644", "1234", "a.txt"}. The name is everything after
    /// the second space, so it may contain spaces. On failure it sends a fatal status and returns
    /// null.
    /// </summary>
    private string[] ParseHeader(string line)
    {
        if (line.Length >= 6 && line[5] == ' ')
        {
            // we have mode
            int space = line.IndexOf(' ', 6);
            // A space right at index 6 means the size field is empty.
            if (space <= 6)
            {
                SendStatus(2, null, StringLookup.GetString(39207));
                return null; // SCP_RC_ERROR | SCP_E_PROTOCOL
            }

            return new string[] { line.Substring(1, 4), line.Substring(6, space - 6), line.Substring(space + 1) };
        }

        // protocol error
        SendStatus(2, null, StringLookup.GetString(130836));
        return null; // SCP_RC_ERROR | SCP_E_PROTOCOL
    }

    /// <summary>
    /// Returns true to keep reading lines and false to stop. Status 1 answers are warnings that let
    /// the client continue, and status 2 answers end the session. A file system ErrorCodeException
    /// becomes a warning that names path. Path starts as currentPath, so an error raised before a
    /// name is combined reports the current directory.
    /// </summary>
    private bool ProcessLine(string line)
    {
        if (line.Length == 0)
        {
            // protocol error
            SendStatus(2, null, StringLookup.GetString(130819));
            return false; // SCP_RC_ERROR | SCP_E_PROTOCOL
        }

        char command = line[0];
        string path = currentPath;
        try
        {
            switch (command)
            {
                case 'T':
                    {
                        // For example, "T1425801822 0 1383863764 0" splits into four parts; only
                        // parts 0 and 2 are parsed.
                        string[] parts = line.Substring(1).Split(' ');

                        // check format
                        if (parts.Length != 4)
                        {
                            SendStatus(2, null, StringLookup.GetString(130860));
                            return false;
                        }

                        // T<mtime> 0 <atime> 0
                        if (!UnixTime.TryParseUnixTime(parts[0], out modifiedTime) || !UnixTime.TryParseUnixTime(parts[2], out accessedTime))
                        {
                            SendStatus(2, null, StringLookup.GetString(131023));
                            return false;
                        }
                        if (legacyTimes)
                        {
                            // Adds an hour when the local time is in daylight saving time, the
                            // reverse of the subtraction in SendFile.
                            if (modifiedTime.ToLocalTime().IsDaylightSavingTime()) modifiedTime = modifiedTime.AddHours(1);
                            if (accessedTime.ToLocalTime().IsDaylightSavingTime()) accessedTime = accessedTime.AddHours(1);
                        }
                        hasTimes = true;

                        SendStatus(0, null, null); // SCP_RC_OK
                        return true;
                    }

                case 'D':
                    {
                        string[] parts = ParseHeader(line);
                        if (parts == null)
                            return false;

                        string name = parts[2];

                        // check directory name
                        if (!IsValidName(name, true))
                        {
                            SendStatus(1, name, StringLookup.GetString(131009));
                            return true; // SCP_RC_BAD
                        }

                        // The name has already passed IsValidName with allowCurrent true, so it
                        // holds no separator.
                        path = pathSyntax.Combine(currentPath, name);

                        ItemInfo item = fileSystem.GetItemInfo(path);
                        if (item == null)
                        {
                            // the directory does not exist, thus, we will create it
                            fileSystem.CreateDirectory(path);
                        }
                        else if (item.ItemType != Rebex.IO.ItemType.Directory)
                        {
                            // the item already exists and it's not a directory
                            SendStatus(1, path, StringLookup.GetString(131049));
                            return true; // SCP_RC_BAD
                        }

                        // currentPath changes only after the directory is confirmed or created, so
                        // a rejected D line leaves the position unchanged.
                        currentPath = path;
                        depth++;
                        SendStatus(0, null, null);
                        return true;
                    }

                case 'C':
                    {
                        string[] parts = ParseHeader(line);
                        if (parts == null)
                            return false;

                        long size;
                        // A non-numeric or negative size is fatal. The mode field, parts[0], is
                        // not used.
                        if (!long.TryParse(parts[1], out size) || size < 0)
                        {
                            SendStatus(2, null, StringLookup.GetString(131003));
                            return false;
                        }

                        string name = parts[2];

                        // check filename
                        if (!IsValidName(name, false))
                        {
                            SendStatus(1, name, StringLookup.GetString(130982));
                            return true; // SCP_RC_BAD
                        }

                        path = pathSyntax.Combine(currentPath, name);

                        ItemInfo item = fileSystem.GetItemInfo(path);
                        // An existing file is accepted and later truncated by ReceiveFile; only
                        // existing non-file items are refused.
                        if (item != null && item.ItemType != Rebex.IO.ItemType.File)
                        {
                            // the item already exists and it's not a file
                            SendStatus(1, path, StringLookup.GetString(129107));
                            return true; // SCP_RC_BAD
                        }

                        // do the upload
                        return ReceiveFile(path, size);
                    }

                // The acknowledgement goes out before the depth check. At depth zero the loop
                // stops; otherwise currentPath moves by combining with a looked-up name, and depth
                // drops.
                case 'E':
                    {
                        SendStatus(0, null, null);
                        if (depth == 0)
                            return false; // too many 'E's

                        if (depth > 0)
                            currentPath = pathSyntax.Combine(currentPath, StringLookup.GetString(48700));

                        depth--;
                        return true;
                    }
            }

            // protocol error
            SendStatus(1, null, StringLookup.GetString(129027));
            return true; // SCP_RC_MORE
        }
        catch (ErrorCodeException ex)
        {
            SendStatus(1, path, ex.Message);
            return true;
        }
    }

    /// <summary>
    /// The target is opened with create-and-truncate before the ready byte is sent. The method then
    /// reads exactly size bytes in buffer-sized chunks. For example, 20000 bytes with full reads
    /// arrive as 8192, 8192 and 3616.
    /// </summary>
    private bool ReceiveFile(string path, long size)
    {
        // create a write stream
        IFileStream stream = fileSystem.OpenFile(path, Operation.CreateTruncate, OpenFlags2.Write);
        try
        {
            SendStatus(0, null, null); // sending the 0 'ok' byte now
            int count;
            while (size > 0)
            {
                count = (int)Math.Min(size, buffer.Length);
                // The loop ends when the announced size has been written, or fails when the input
                // ends first.
                count = InputStream.Read(buffer, 0, count);
                // Returning false here ends the receive loop without sending any status.
                if (count == 0) return false;
                stream.Write(buffer, 0, count);
                size -= count;
            }
            // The stream is disposed with true and set to null, so the finally block does not
            // dispose it a second time with false.
            stream.Dispose3(true);
            stream = null;

            // The timestamps are applied after the stream is closed, and only when a T line came
            // before this file.
            if (hasTimes)
            {
                // set the timestamps
                fileSystem.SetItemInfo(path, new ItemInfo(null, null, null, null, null, modifiedTime, accessedTime));
                hasTimes = false;
            }

            // receive the status byte of the remote side
            int result = InputStream.ReadByte();
            // After the data, the client must send a zero byte; any other value is a fatal
            // protocol error.
            if (result != 0)
            {
                SendStatus(2, null, StringLookup.GetString(129066));
                return false;
            }

            SendStatus(0, null, null); // SCP_RC_OK
            return true;
        }
        catch (ErrorCodeException ex)
        {
            SendStatus(2, path, ex.Message);
            return false;
        }
        finally
        {
            if (stream != null) stream.Dispose3(false);
        }
    }

    /// <summary>
    /// ReadResponse waits for the client's first zero byte. A nonzero reply raises ScpException,
    /// which is caught below and only logged. A missing item is fatal. When a directory target
    /// turns out to be a file, both flags are cleared and the single file is sent. Otherwise, a
    /// directory needs the recursive flag.
    /// </summary>
    private void SendItems()
    {
        try
        {
            // wait for the client to be ready
            ReadResponse();

            ItemInfo item;
            try
            {
                item = fileSystem.GetItemInfo(currentPath);
            }
            catch (ErrorCodeException ex)
            {
                SendStatus(2, currentPath, ex.Message);
                return;
            }

            if (item == null)
            {
                SendStatus(2, currentPath, StringLookup.GetString(129238));
                return;
            }

            if (targetIsDirectory)
            {
                if (item.ItemType != Rebex.IO.ItemType.Directory)
                {
                    targetIsDirectory = false;
                    recursive = false;
                }
            }
            else if (item.ItemType != Rebex.IO.ItemType.File && !recursive)
            {
                // a directory can only be sent in recursive mode
                SendStatus(2, currentPath, StringLookup.GetString(129275));
                return;
            }

            // contentOnly is true exactly when a mask exists, so a wildcard sends the matching
            // contents without an enclosing D header.
            SendItem(item, currentPath, fileMask, fileMask != null);
        }
        catch (ScpException ex)
        {
            ReportError(ex);
        }
    }

    /// <summary>
    /// Returns false to stop the whole walk. It skips empty names, the one-character name starting
    /// with '.', and one looked-up name; other names beginning with '.' are sent.
    /// </summary>
    private bool SendItem(ItemInfo item, string path, string mask, bool contentOnly)
    {
        try
        {
            // skip empty names and the special directory entries
            if (item.Name.Length == 0)
                return true;

            if (item.Name[0] == '.')
            {
                if (item.Name.Length == 1)
                    return true;

                if (item.Name == StringLookup.GetString(48700))
                    return true;
            }

            switch (item.ItemType)
            {
                case Rebex.IO.ItemType.File:
                    // now send the file
                    return SendFile(item, path);

                case Rebex.IO.ItemType.Directory:
                    if (!contentOnly)
                    {
                        // When path ends with the looked-up suffix, the D line carries a looked-up
                        // name instead of the item's own name.
                        string name = path.EndsWith(StringLookup.GetString(130930)) ? StringLookup.GetString(18389) : item.Name;

                        // start the directory
                        depth++;
                        // Each header must be acknowledged by the client through ReadResponse
                        // before anything else is sent.
                        WriteLine(StringLookup.GetString(129255), new object[] { name });
                        ReadResponse();
                    }

                    // With no mask, a looked-up default pattern is used for enumeration.
                    if (mask == null) mask = StringLookup.GetString(48888);

                    // Contents are enumerated only when recursive is set; otherwise a directory
                    // that gets a header also gets its end line, with nothing between them.
                    if (recursive)
                    {
                        // send the directory content one item at a time
                        IFileWriter list = fileSystem.EnumerateItems(path, mask);
                        try
                        {
                            while (true)
                            {
                                item = list.ReadNext();
                                if (item == null) break;

                                // Items flagged System or ReparsePoint are skipped. Children get a
                                // null mask and contentOnly false, so each subdirectory gets its
                                // own header and end line.
                                if ((item.Flags & (Permission.System | Permission.ReparsePoint)) != 0)
                                    continue;

                                if (!SendItem(item, pathSyntax.Combine(path, item.Name), null, false))
                                    return false;
                            }
                        }
                        finally
                        {
                            // The enumerator is disposed even when a child failed or an exception
                            // escaped.
                            list.Dispose3(true);
                        }
                    }

                    if (!contentOnly)
                    {
                        // end directory
                        WriteLine(StringLookup.GetString(96528), new object[0]);
                        ReadResponse();

                        depth--;
                    }
                    return true;

                default:
                    return true;
            }
        }
        catch (ErrorCodeException ex)
        {
            SendStatus(2, path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// When preserveTimes is set, a T line is sent first; in legacy mode the times lose an hour
    /// during daylight saving time. This reuses the same timestamp fields that receiving fills.
    /// Next comes a C header announcing item.Size, and exactly that many bytes follow: reading
    /// stops at the announced size even if the file is longer.
    /// </summary>
    private bool SendFile(ItemInfo item, string path)
    {
        long remaining;
        IFileStream stream;
        try
        {
            if (preserveTimes)
            {
                modifiedTime = item.Modified;
                accessedTime = item.Accessed;
                if (legacyTimes)
                {
                    if (modifiedTime.ToLocalTime().IsDaylightSavingTime())
                        modifiedTime = modifiedTime.AddHours(-1);
                    if (accessedTime.ToLocalTime().IsDaylightSavingTime())
                        accessedTime = accessedTime.AddHours(-1);
                }

                // "T1425801822 0 1383863764 0"
                WriteLine(StringLookup.GetString(129179), new object[] { UnixTime.ToUnixTime(modifiedTime), UnixTime.ToUnixTime(accessedTime) });
                // The client must acknowledge the T line before the C header is sent.
                ReadResponse();
            }

            // create reader
            stream = fileSystem.OpenFile(path, Operation.OpenExisting, OpenFlags2.Read);
            bool success = false;
            try
            {
                // send the whole file
                remaining = item.Size;
                WriteLine(StringLookup.GetString(129166), new object[] { remaining, item.Name });
                ReadResponse();

                while (remaining > 0)
                {
                    // Checked before each chunk, so a closed channel stops a long copy.
                    ThrowIfClosed();
                    int count = (int)Math.Min(remaining, buffer.Length);
                    // A zero-byte read means the file ended early; the missing bytes are padded
                    // below.
                    count = stream.Read(buffer, 0, count);
                    if (count == 0) break;

                    OutputStream.Write(buffer, 0, count);
                    remaining -= count;
                }
                success = true;
            }
            finally
            {
                // Dispose3 is told whether the copy loop finished without an exception.
                stream.Dispose3(success);
            }

            // clear buffer to remove potentially sensitive data
            Array.Clear(buffer, 0, buffer.Length);

            // pad the rest if the file was shorter than announced
            while (remaining > 0)
            {
                // Example: if item.Size was 10000 but only 6000 bytes were read, 4000 zero bytes
                // are written here.
                ThrowIfClosed();
                int count = (int)Math.Min(remaining, buffer.Length);
                OutputStream.Write(buffer, 0, count);
                remaining -= count;
            }

            // This zero byte follows the data and marks a successful send; the client then answers
            // with its own status.
            OutputStream.WriteByte(0);

            // get result
            ReadResponse();
            return true;
        }
        catch (ErrorCodeException ex)
        {
            SendStatus(2, path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A zero code means success. Any other code is followed by a text line, which is read and
    /// thrown as an ScpException containing both the code and the message.
    /// </summary>
    private void ReadResponse()
    {
        int code = InputStream.ReadByte();
        if (code == 0)
            return;

        string message = ReadLine();
        throw new ScpException(StringUtilities.Format(StringLookup.GetString(129152), new object[] { code, message }));
    }

    /// <summary>
    /// Sends status code and additional message.
    /// </summary>
    private void SendStatus(byte code, string path, string message)
    {
        // Status 0 is only the single byte; codes 1 and 2 are followed by a text line.
        OutputStream.WriteByte(code);

        if (code == 0)
            return;

        // A null message is replaced by a looked-up default. Trailing periods are trimmed, so
        // "Access denied." is sent as "Access denied".
        if (message == null)
            message = StringLookup.GetString(129366);
        else
            message = message.TrimEnd('.');

        if (path != null)
        {
            // path is specified, print the name
            WriteLine(StringLookup.GetString(129351), new object[] { path, message });
        }
        else
        {
            WriteLine(StringLookup.GetString(129401), new object[] { message });
        }
    }

    /// <summary>
    /// Raised only by ReadResponse for a failure the client reports. The per-item handlers catch
    /// only ErrorCodeException, so this exception ends the whole send in SendItems.
    /// </summary>
    private class ScpException : Exception
    {
        public ScpException(string message)
            : base(message)
        {
        }
    }
}
