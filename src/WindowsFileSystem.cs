/// <summary>
/// Implements the file-system abstraction on top of the Windows native file API. Each path-taking
/// operation first rewrites its path with NormalizePath, then calls a NativeFile function. Most
/// failures become an ErrorCodeException built from the thread's last Win32 error, which has to be
/// read right after the failing call. Directory listing goes through a FindHandle shared by
/// EnumerateItems and SearchEnumerator, while file contents go through FileHandleStream, which owns
/// a SafeFileHandle. Native attribute records become ItemInfo through the ToItemInfo overloads,
/// with times converted from 1601-based FILETIME counts.
/// </summary>
internal class WindowsFileSystem : FileSystemBase
    {
        private static bool IsInvalidHandle(System.IntPtr ptr)
        {
            // Both zero and -1 count as no handle. Zero marks a search that found nothing or has
            // already been closed, and -1 is the native failure value.
            long value = ptr.ToInt64();
            return value == 0 || value == -1;
        }

        private static NativeFile.FileTime ToFileTime(System.DateTime date)
        {
            // The date is made UTC first because FILETIME counts 100-nanosecond units from 1601
            // UTC. DateTime ticks use the same unit, so a plain tick difference is enough.
            date = date.ToUniversalTime();
            long ticks = date.Ticks - FileTimeEpoch.Ticks;
            // Dates before 1601 are clamped to the epoch itself instead of producing a negative
            // count.
            if (ticks < 0)
            {
                ticks = 0;
            }
            NativeFile.FileTime result = default(NativeFile.FileTime);
            // The 64-bit count is split into two 32-bit halves. For 1601-01-01 00:00:01 UTC the
            // count is 10,000,000, which gives High 0 and Low 10,000,000.
            result.HighDateTime = (uint) (ticks >> 32);
            result.LowDateTime = (uint) (ticks & 4294967295L);
            return result;
        }

        private static System.DateTime FromFileTime(NativeFile.FileTime value)
        {
            // Reassembles the two halves. The result has Utc kind because the epoch does, and it
            // is not converted to local time.
            long num = value.HighDateTime;
            num = (num << 32) + value.LowDateTime;
            return FileTimeEpoch.AddTicks(num);
        }

        private static ItemInfo ToItemInfo(ref NativeFile.FileAttributeData data, string fileName)
        {
            System.DateTime created = FromFileTime(data.CreationTime);
            System.DateTime modified = FromFileTime(data.LastWriteTime);
            System.DateTime accessed = FromFileTime(data.LastAccessTime);
            // File size arrives as two 32-bit halves and is recombined the same way as the times.
            long size = data.FileSizeHigh;
            size = (size << 32) + data.FileSizeLow;
            Rebex.IO.ItemType type;
            // The device bit is checked before the directory bit, so an entry that has both is
            // reported as a device.
            if ((data.FileAttributes & 64U) != 0U)
            {
                type = Rebex.IO.ItemType.Device;
            }
            else if ((data.FileAttributes & 16U) != 0U)
            {
                type = Rebex.IO.ItemType.Directory;
            }
            else
            {
                type = Rebex.IO.ItemType.File;
            }
            // Only the attribute bits in mask 1575 are kept, and they are reinterpreted directly
            // as Permission values.
            Permission permission = (Permission) (int) (1575U & data.FileAttributes);
            return new ItemInfo(new System.Nullable<Rebex.IO.ItemType>(type), new System.Nullable<Permission>(permission), fileName, new System.Nullable<long>(size), new System.Nullable<System.DateTime>(created), new System.Nullable<System.DateTime>(modified), new System.Nullable<System.DateTime>(accessed));
        }

        private static ItemInfo ToItemInfo(ref NativeFile.FindData data, string fileName)
        {
            System.DateTime created = FromFileTime(data.CreationTime);
            System.DateTime modified = FromFileTime(data.LastWriteTime);
            System.DateTime accessed = FromFileTime(data.LastAccessTime);
            long size = data.FileSizeHigh;
            size = (size << 32) + data.FileSizeLow;
            Rebex.IO.ItemType type;
            if ((data.FileAttributes & 64U) != 0U)
            {
                type = Rebex.IO.ItemType.Device;
            }
            else if ((data.FileAttributes & 16U) != 0U)
            {
                type = Rebex.IO.ItemType.Directory;
            }
            else
            {
                type = Rebex.IO.ItemType.File;
            }
            // A null name means the name stored in the search record itself is used.
            if (fileName == null)
            {
                fileName = data.FileName;
            }
            Permission permission = (Permission) (int) (1575U & data.FileAttributes);
            return new ItemInfo(new System.Nullable<Rebex.IO.ItemType>(type), new System.Nullable<Permission>(permission), fileName, new System.Nullable<long>(size), new System.Nullable<System.DateTime>(created), new System.Nullable<System.DateTime>(modified), new System.Nullable<System.DateTime>(accessed));
        }

        /// <summary>
        /// Rejects null and invalid characters before any rewriting, then turns forward slashes
        /// into backslashes so the prefix checks only ever see one separator. A path that starts
        /// with one looked-up string is returned unchanged if it already carries the standard
        /// looked-up prefix; otherwise its first character is replaced by another looked-up string.
        /// Every other path gets the standard prefix put in front of it.
        /// </summary>
        private string NormalizePath(string path)
        {
            if (path == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            if (path.IndexOfAny(WindowsPathSyntax.GetInvalidChars()) >= 0)
            {
                throw new ErrorCodeException(ErrorKind.InvalidPath, StringLookup.GetString(40236));
            }
            path = path.Replace('/', '\\');
            if (path.StartsWith(StringLookup.GetString(28030)))
            {
                if (path.StartsWith(StringLookup.GetString(91232)))
                {
                    return path;
                }
                return StringLookup.GetString(91163) + path.Substring(1);
            }
            return StringLookup.GetString(91232) + path;
        }

        [System.Security.SecuritySafeCritical]
        public override IFileWriter EnumerateItems(string path, string searchPattern)
        {
            if (path == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            path = this.NormalizePath(path);
            // An absent or empty pattern falls back to a default looked-up pattern.
            if (searchPattern == null || searchPattern.Length == 0)
            {
                searchPattern = StringLookup.GetString(48888);
            }
            // A separator is appended only when it is missing, so the pattern is joined as a child
            // of the directory.
            if (!path.EndsWith(StringLookup.GetString(27968)))
            {
                path = string.Concat(path, '\\');
            }
            path += searchPattern;
            WindowsFileSystem.FindHandle findHandle = new WindowsFileSystem.FindHandle();
            // FindFirstFile already fills findData with the first match, and SearchEnumerator
            // hands that record out before it ever calls FindNextFile.
            findHandle.handle = NativeFile.FindFirstFile(path, ref findHandle.findData);
            if (findHandle.handle == NativeFile.InvalidHandleValue)
            {
                int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // Win32 errors 2 (file not found) and 18 (no more files) mean an empty result, not
                // a failure. The handle is set to zero so the enumerator yields nothing; any other
                // error is thrown and no enumerator is returned.
                if (lastWin32Error != 2 && lastWin32Error != 18)
                {
                    throw WindowsFileSystem.CreateException((Port) lastWin32Error);
                }
                findHandle.handle = System.IntPtr.Zero;
            }
            return new WindowsFileSystem.SearchEnumerator(findHandle);
        }

        [System.Security.SecuritySafeCritical]
        public override ItemInfo GetItemInfo(string name)
        {
            if (name == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            name = this.NormalizePath(name);
            NativeFile.FileAttributeData data;
            if (!NativeFile.GetFileAttributesEx(name, NativeFile.GetFileExInfoLevel.InfoStandard, out data))
            {
                // Errors 2, 3 and 32 (file not found, path not found, sharing violation) make this
                // method return null instead of throwing, so callers test for null to detect a
                // missing or unreachable item.
                switch (System.Runtime.InteropServices.Marshal.GetLastWin32Error())
                {
                    case 2:
                    case 3:
                    case 32:
                        return null;
                    default:
                        throw WindowsFileSystem.CreateLastException();
                }
            }
            // The item name is the text after the last backslash; for a normalized path ending in
            // \dir\a.txt it is a.txt.
            int num = name.LastIndexOf('\\');
            return WindowsFileSystem.ToItemInfo(ref data, name.Substring(num + 1));
        }

        public override IFileStream OpenFile(string path, Operation mode, OpenFlags2 options)
        {
            if (path == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            // Mode and options are validated before the path is normalized and before any handle
            // is opened.
            FileSystemBase.ValidateOpenMode(mode, options);
            return this.OpenHandleStream(this.NormalizePath(path), mode, options);
        }

        [System.Security.SecuritySafeCritical]
        private WindowsFileSystem.FileHandleStream OpenHandleStream(string path, Operation mode, OpenFlags2 options)
        {
            // Access starts at zero and gains the generic read and generic write bits only for the
            // flags that were requested.
            uint desiredAccess = 0U;
            if ((options & OpenFlags2.Read) != 0)
            {
                desiredAccess |= 2147483648U;
            }
            if ((options & OpenFlags2.Write) != 0)
            {
                desiredAccess |= 1073741824U;
            }
            // Share mode 1 lets other handles read the file, but not write or delete it, while it
            // is open. The mode is passed unchanged as the creation disposition, so Operation
            // values must equal the native ones; 128 requests normal attributes.
            Microsoft.Win32.SafeHandles.SafeFileHandle safeFileHandle = NativeFile.CreateFile(path, desiredAccess, 1U, System.IntPtr.Zero, (uint) mode, 128U, System.IntPtr.Zero);
            if (((System.Runtime.InteropServices.SafeHandle) safeFileHandle).IsInvalid)
            {
                throw WindowsFileSystem.CreateLastException();
            }
            // The returned stream owns the handle and closes it in Dispose3.
            return new WindowsFileSystem.FileHandleStream(safeFileHandle, options);
        }

        [System.Security.SecuritySafeCritical]
        public override void DeleteFile(string name)
        {
            if (name == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            name = this.NormalizePath(name);
            // The native call reports failure by returning false, and the cause is taken from the
            // last Win32 error.
            if (!NativeFile.DeleteFile(name))
            {
                throw WindowsFileSystem.CreateLastException();
            }
        }

        [System.Security.SecuritySafeCritical]
        public override void DeleteDirectory(string name)
        {
            if (name == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            name = this.NormalizePath(name);
            // RemoveDirectory only removes empty directories, so a non-empty one fails here and
            // surfaces as ErrorKind.NotEmpty through GetErrorDescription.
            if (!NativeFile.RemoveDirectory(name))
            {
                throw WindowsFileSystem.CreateException((Port) System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }

        [System.Security.SecuritySafeCritical]
        public override void CreateDirectory(string name)
        {
            if (name == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            name = this.NormalizePath(name);
            // No security attributes are passed, so the new directory gets default security.
            if (!NativeFile.CreateDirectory(name, System.IntPtr.Zero))
            {
                throw WindowsFileSystem.CreateLastException();
            }
        }

        [System.Security.SecuritySafeCritical]
        public override void SetItemInfo(string name, ItemInfo info)
        {
            if (name == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(8526));
            }
            if (info == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(33244));
            }
            name = this.NormalizePath(name);
            // Only size and the three times are applied. When none of them is requested, the item
            // is not touched and not even checked for existence.
            if ((info.Fields & (Flags2.Size | Flags2.CreationTime | Flags2.ModificationTime | Flags2.AccessTime)) == 0)
            {
                return;
            }
            NativeFile.FileAttributeData data;
            if (!NativeFile.GetFileAttributesEx(name, NativeFile.GetFileExInfoLevel.InfoStandard, out data))
            {
                throw WindowsFileSystem.CreateLastException();
            }
            // Directories are skipped without error: nothing is opened, so their size and times
            // stay unchanged.
            if ((data.FileAttributes & 16U) != 0U)
            {
                return;
            }
            // The file is opened for writing so size and times can be set through its handle. The
            // finally block closes it even if setting fails.
            WindowsFileSystem.FileHandleStream stream = this.OpenHandleStream(name, Operation.OpenExisting, OpenFlags2.Write);
            try
            {
                stream.SetItemInfo(info);
            }
            finally
            {
                stream.Dispose3(true);
            }
        }

        public override void CopyItem(string src, string dst)
        {
            // Copy and move share TransferItem, which differs between them only in the source
            // check and in the final native call.
            this.TransferItem(false, src, dst);
        }

        public override void MoveItem(string src, string dst)
        {
            this.TransferItem(true, src, dst);
        }

        [System.Security.SecuritySafeCritical]
        private void TransferItem(bool move, string src, string dst)
        {
            if (src == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(36873));
            }
            if (dst == null)
            {
                throw new System.ArgumentNullException(StringLookup.GetString(36926));
            }
            src = this.NormalizePath(src);
            dst = this.NormalizePath(dst);
            NativeFile.FileAttributeData data;
            // Only a copy checks the source up front and rejects directories; a move leaves source
            // validation to the native move call.
            if (!move)
            {
                if (!NativeFile.GetFileAttributesEx(src, NativeFile.GetFileExInfoLevel.InfoStandard, out data))
                {
                    throw WindowsFileSystem.CreateLastException();
                }
                if ((data.FileAttributes & 16U) != 0U)
                {
                    throw new System.NotSupportedException(StringLookup.GetString(36915));
                }
            }
            // The destination must not exist, so a successful attribute lookup means something is
            // already there.
            if (NativeFile.GetFileAttributesEx(dst, NativeFile.GetFileExInfoLevel.InfoStandard, out data))
            {
                throw WindowsFileSystem.CreateException(Port.AlreadyExists);
            }
            // The error is read right after the failed lookup. Only the not-found codes 2 and 3
            // mean the destination is free; anything else is thrown.
            int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (lastWin32Error != 2 && lastWin32Error != 3)
            {
                throw WindowsFileSystem.CreateLastException();
            }
            // The parent is the text before the last backslash. It must exist and be a directory,
            // otherwise PathNotFound is thrown.
            int num = dst.LastIndexOf('\\');
            string parent = dst.Substring(0, num);
            // A parent that ends in the volume separator gets a trailing separator so it names the
            // root. For a destination ending in C:\a.txt, the parent ending in C: becomes one
            // ending in C:\.
            parent = this.EnsureRootSeparator(parent);
            if (!NativeFile.GetFileAttributesEx(parent, NativeFile.GetFileExInfoLevel.InfoStandard, out data))
            {
                throw WindowsFileSystem.CreateLastException();
            }
            if ((data.FileAttributes & 16U) == 0U)
            {
                throw WindowsFileSystem.CreateException(Port.PathNotFound);
            }
            if (move)
            {
                // Flags 0 passes no move options, so an existing target is not replaced; no
                // progress callback is given.
                if (!NativeFile.MoveFileWithProgress(src, dst, System.IntPtr.Zero, System.IntPtr.Zero, 0))
                {
                    throw WindowsFileSystem.CreateLastException();
                }
            }
            else
            {
                // No progress callback, cancel flag or copy flags are passed, so the earlier
                // existence check is what rejects an existing destination.
                if (!NativeFile.CopyFileEx(src, dst, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, 0))
                {
                    throw WindowsFileSystem.CreateLastException();
                }
            }
        }

        private string EnsureRootSeparator(string path)
        {
            // Only the last character is compared with the volume separator; any other path is
            // returned unchanged.
            char c = path[path.Length - 1];
            char volumeSeparator = WindowsPathSyntax.VolumeSeparator;
            if (c == volumeSeparator)
            {
                return path + WindowsPathSyntax.Separator;
            }
            return path;
        }

        [System.Security.SecuritySafeCritical]
        private static System.Exception CreateLastException()
        {
            // This must be called directly after the failing native call, because any later call
            // may overwrite the thread's last Win32 error.
            return WindowsFileSystem.CreateException((Port) System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }

        private static System.Exception CreateException(Port id)
        {
            return WindowsFileSystem.CreateException(id, null);
        }

        private static System.Exception CreateException(Port id, System.Exception innerException)
        {
            ErrorKind reason;
            string text = WindowsFileSystem.GetErrorDescription(id, out reason);
            // The native code is kept in the exception alongside the mapped kind and the message.
            return new ErrorCodeException(reason, (int) id, text, innerException);
        }

        /// <summary>
        /// Maps a native code to an ErrorKind and a message. Success and FileNameExceedsRange
        /// return their own looked-up messages. Every other code takes FileSystemBase's generic
        /// message for its kind, and unlisted codes become Unknown; for example, Port.DiskFull
        /// yields ErrorKind.DiskFull with the generic message for that kind.
        /// </summary>
        private static string GetErrorDescription(Port id, out ErrorKind reason)
        {
            switch (id)
            {
                case Port.Success:
                    reason = ErrorKind.Unknown;
                    return StringLookup.GetString(91155);
                case Port.FileNotFound:
                    reason = ErrorKind.NotFound;
                    break;
                case Port.PathNotFound:
                    reason = ErrorKind.PathNotFound;
                    break;
                case Port.AccessDenied:
                    reason = ErrorKind.AccessDenied;
                    break;
                case Port.InvalidHandle:
                    reason = ErrorKind.InvalidHandle;
                    break;
                case Port.Seek:
                    reason = ErrorKind.InputOutputError;
                    break;
                case Port.WriteFault:
                    reason = ErrorKind.InputOutputError;
                    break;
                case Port.ReadFault:
                    reason = ErrorKind.InputOutputError;
                    break;
                case Port.SharingViolation:
                    reason = ErrorKind.SharingViolation;
                    break;
                case Port.HandleDiskFull:
                case Port.DiskFull:
                    reason = ErrorKind.DiskFull;
                    break;
                case Port.FileExists:
                case Port.AlreadyExists:
                    reason = ErrorKind.AlreadyExists;
                    break;
                case Port.OpenFailed:
                    reason = ErrorKind.InputOutputError;
                    break;
                case Port.InvalidName:
                case Port.Directory:
                    reason = ErrorKind.InvalidPath;
                    break;
                case Port.DirectoryNotEmpty:
                    reason = ErrorKind.NotEmpty;
                    break;
                case Port.FileNameExceedsRange:
                    reason = ErrorKind.InvalidPath;
                    return StringLookup.GetString(91192);
                default:
                    reason = ErrorKind.Unknown;
                    break;
            }
            return FileSystemBase.GetErrorMessage(reason);
        }

        public override PathSyntax GetPathSyntax()
        {
            return WindowsFileSystem.WindowsPathSyntax;
        }

        /// <summary>
        /// Native file times count 100-nanosecond units from this UTC instant.
        /// </summary>
        private static readonly System.DateTime FileTimeEpoch = new System.DateTime(1601, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
        /// <summary>
        /// Backslash is the separator, slash the alternate separator and colon the volume
        /// separator. NormalizePath rejects the invalid characters listed here.
        /// </summary>
        private static readonly PathSyntax WindowsPathSyntax = new PathSyntax('\\', '/', ':', false, true, CoreUtilities.GetInvalidPathChars());

        /// <summary>
        /// Turns a FindHandle into ItemInfo records read one at a time with ReadNext, with null
        /// marking the end.
        /// </summary>
        private class SearchEnumerator : IFileWriter, IFileOptions
        {
            private WindowsFileSystem.FindHandle findHandle;

            public SearchEnumerator(WindowsFileSystem.FindHandle state)
            {
                this.findHandle = state;
            }

            /// <summary>
            /// Setting item info has no effect on a search, so this does nothing.
            /// </summary>
            public void SetItemInfo(ItemInfo info)
            {
            }

            [System.Security.SecuritySafeCritical]
            public ItemInfo ReadNext()
            {
                // A zero or invalid handle means the search was empty or has already finished, so
                // every further call returns null.
                if (WindowsFileSystem.IsInvalidHandle(this.findHandle.handle))
                {
                    return null;
                }
                while (true)
                {
                    // The first pass returns the record FindFirstFile already loaded; later passes
                    // fetch the next one.
                    if (!this.findHandle.searchStarted)
                    {
                        this.findHandle.searchStarted = true;
                    }
                    else if (!NativeFile.FindNextFile(this.findHandle.handle, ref this.findHandle.findData))
                    {
                        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                        // Error 18 ends the search normally: the handle is closed and zeroed, so
                        // later calls return null at once. Any other error is thrown.
                        if (lastWin32Error != 18)
                        {
                            throw WindowsFileSystem.CreateLastException();
                        }
                        this.findHandle.Close();
                        return null;
                    }
                    // Entries with attribute bit 4096 set are skipped, and the loop fetches the
                    // next record.
                    if ((this.findHandle.findData.FileAttributes & 4096U) == 0U)
                    {
                        return WindowsFileSystem.ToItemInfo(ref this.findHandle.findData, null);
                    }
                }
            }

            /// <summary>
            /// Close zeroes the handle, so a second call finds it invalid and does nothing.
            /// </summary>
            public void Dispose3(bool disposing)
            {
                this.findHandle.Close();
            }
        }

        /// <summary>
        /// Holds the native search handle and the record buffer that FindFirstFile and FindNextFile
        /// fill in place. It is a class so that EnumerateItems and SearchEnumerator share one
        /// instance and see each other's updates.
        /// </summary>
        private class FindHandle
        {
            public System.IntPtr handle;

            public NativeFile.FindData findData;

            /// <summary>
            /// False until ReadNext has returned the record loaded by FindFirstFile.
            /// </summary>
            public bool searchStarted;

            public void Close()
            {
                this.Release(true);
            }

            [System.Security.SecuritySafeCritical]
            private void Release(bool disposing)
            {
                // Zero and -1 are skipped, so a search that never opened is not passed to
                // FindClose.
                if (!WindowsFileSystem.IsInvalidHandle(this.handle))
                {
                    NativeFile.FindClose(this.handle);
                }
                // An explicit close zeroes the handle so that a repeated close does not close it
                // again, and it suppresses the finalizer. The finalizer passes false and leaves
                // the field as it is.
                if (disposing)
                {
                    this.handle = System.IntPtr.Zero;
                    System.GC.SuppressFinalize(this);
                }
            }

            ~FindHandle()
            {
                this.Release(false);
            }
        }

        /// <summary>
        /// A stream over a native file handle opened by OpenHandleStream. Reads and writes pin the
        /// caller's buffer and pass its address to ReadFile and WriteFile.
        /// </summary>
        private class FileHandleStream : HandleStream
        {
            private readonly Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle;

            public Microsoft.Win32.SafeHandles.SafeFileHandle Handle
            {
                get
                {
                    return this.fileHandle;
                }
            }

            [System.Security.SecuritySafeCritical]
            public FileHandleStream(Microsoft.Win32.SafeHandles.SafeFileHandle handle, OpenFlags2 options) : base(options)
            {
                this.fileHandle = handle;
            }

            /// <summary>
            /// Disposing releases the SafeFileHandle, which closes the native file.
            /// </summary>
            [System.Security.SecuritySafeCritical]
            public override void Dispose3(bool disposing)
            {
                ((System.Runtime.InteropServices.SafeHandle) this.fileHandle).Dispose();
            }

            [System.Security.SecuritySafeCritical]
            public override int Read(byte[] buffer, int offset, int count)
            {
                // The range is checked and read access required before the buffer is pinned.
                CoreUtilities.ValidateBufferRange(buffer, offset, count);
                uint toRead = (uint) count;
                this.RequireReadAccess();
                uint bytesRead;
                bool result;
                // Pinning stops the garbage collector from moving the buffer while native code
                // uses it. The address is shifted by offset, and the pin is freed in finally even
                // if the call throws.
                System.Runtime.InteropServices.GCHandle gchandle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    System.IntPtr lpBuffer = new System.IntPtr(gchandle.AddrOfPinnedObject().ToInt64() + ((long) offset));
                    result = NativeFile.ReadFile(this.fileHandle, lpBuffer, toRead, out bytesRead, System.IntPtr.Zero);
                }
                finally
                {
                    gchandle.Free();
                }
                if (!result)
                {
                    throw WindowsFileSystem.CreateLastException();
                }
                // The count may be fewer than requested; zero means end of file for this
                // synchronous read.
                return (int) bytesRead;
            }

            [System.Security.SecuritySafeCritical]
            public override void Write(byte[] buffer, int offset, int count)
            {
                CoreUtilities.ValidateBufferRange(buffer, offset, count);
                this.RequireWriteAccess();
                uint toWrite = (uint) count;
                uint bytesWritten;
                bool result;
                System.Runtime.InteropServices.GCHandle gchandle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    System.IntPtr lpBuffer = new System.IntPtr(gchandle.AddrOfPinnedObject().ToInt64() + ((long) offset));
                    result = NativeFile.WriteFile(this.fileHandle, lpBuffer, toWrite, out bytesWritten, System.IntPtr.Zero);
                }
                finally
                {
                    gchandle.Free();
                }
                if (!result)
                {
                    throw WindowsFileSystem.CreateLastException();
                }
                // A successful call that wrote fewer bytes than asked is still treated as a
                // failure and reported as WriteFault.
                if (toWrite != bytesWritten)
                {
                    throw WindowsFileSystem.CreateException(Port.WriteFault);
                }
            }

            [System.Security.SecuritySafeCritical]
            public override long Seek(Origin origin, long offset)
            {
                long result;
                // Origin is passed directly as the native move method, and the call returns the
                // new absolute position.
                if (!NativeFile.SetFilePointerEx(this.fileHandle, offset, out result, origin))
                {
                    throw WindowsFileSystem.CreateLastException();
                }
                return result;
            }

            [System.Security.SecuritySafeCritical]
            public override void SetItemInfo(ItemInfo info)
            {
                if (info == null)
                {
                    throw new System.ArgumentNullException(StringLookup.GetString(33244));
                }
                // Resizing works through the file pointer. The current position is saved, the
                // pointer moves to the new size, SetEndOfFile cuts or extends the file there, and
                // then the pointer is put back.
                if ((info.Fields & Flags2.Size) != 0)
                {
                    long position;
                    long ignored;
                    if (!NativeFile.SetFilePointerEx(this.fileHandle, 0L, out position, Origin.Current))
                    {
                        throw WindowsFileSystem.CreateLastException();
                    }
                    long size = info.Size;
                    // When the pointer already sits at the new size, no move is needed before
                    // SetEndOfFile.
                    if (position != size && !NativeFile.SetFilePointerEx(this.fileHandle, size, out ignored, Origin.Begin))
                    {
                        throw WindowsFileSystem.CreateLastException();
                    }
                    if (!NativeFile.SetEndOfFile(this.fileHandle))
                    {
                        throw WindowsFileSystem.CreateLastException();
                    }
                    if (position != size)
                    {
                        // A saved position inside the new length is restored, while one beyond it
                        // moves to the end. Position 100 with size 40 ends at 40; position 10 with
                        // size 40 returns to 10.
                        bool restored = (position < size) ? NativeFile.SetFilePointerEx(this.fileHandle, position, out ignored, Origin.Begin) : NativeFile.SetFilePointerEx(this.fileHandle, 0L, out ignored, Origin.End);
                        if (!restored)
                        {
                            throw WindowsFileSystem.CreateLastException();
                        }
                    }
                }
                // A null array is passed for each time that was not requested, which leaves that
                // time unchanged.
                NativeFile.FileTime[] created = null;
                NativeFile.FileTime[] accessed = null;
                NativeFile.FileTime[] modified = null;
                if ((info.Fields & Flags2.CreationTime) != 0)
                {
                    created = new NativeFile.FileTime[] { WindowsFileSystem.ToFileTime(info.Created) };
                }
                if ((info.Fields & Flags2.AccessTime) != 0)
                {
                    accessed = new NativeFile.FileTime[] { WindowsFileSystem.ToFileTime(info.Accessed) };
                }
                if ((info.Fields & Flags2.ModificationTime) != 0)
                {
                    modified = new NativeFile.FileTime[] { WindowsFileSystem.ToFileTime(info.Modified) };
                }
                // When only a size was requested, SetFileTime is not called at all.
                if (created == null && accessed == null && modified == null)
                {
                    return;
                }
                if (!NativeFile.SetFileTime(this.fileHandle, created, accessed, modified))
                {
                    throw WindowsFileSystem.CreateLastException();
                }
            }

            [System.Security.SecuritySafeCritical]
            public override void Flush()
            {
                // Pushes data buffered for this file through to the device, throwing from the last
                // Win32 error on failure.
                if (!NativeFile.FlushFileBuffers(this.fileHandle))
                {
                    throw WindowsFileSystem.CreateLastException();
                }
            }
        }
    }
