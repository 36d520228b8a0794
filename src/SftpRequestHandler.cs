/*
 * Serves the SFTP subsystem of one SSH channel: it decodes each incoming frame, runs the request
 * against an IFileSystem rooted at the user's home directory, and writes the matching reply back
 * through pooled buffers. Until INIT is handled, the negotiated version is zero and every other
 * packet is refused; after that, the version (1 to 4) selects attribute layouts, status codes,
 * listing formats and text encoding. Open files and directory enumerations live in a slot list
 * whose index is the opaque handle sent to the client. Each request handler either sends one reply
 * itself or throws, and ProcessPacket turns the exception into a status reply. Replies are sent
 * asynchronously, and each pooled buffer is disposed in the send completion callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rebex;
using Rebex.IO;
using Rebex.Security.Cryptography;

internal class SftpRequestHandler : FrameProcessor
{
	/// <summary>
	/// Upper bound on bytes returned by one READ; together with the 13-byte DATA header it exactly
	/// fills a large pool buffer.
	/// </summary>
	private const int MaxDataLength = 65536;
	private const string FsyncExtension = "fsync@openssh.com";
	private const string CheckFileNameExtension = "check-file-name";
	private const string CheckFileHandleExtension = "check-file-handle";

	private readonly BufferPool _largeBufferPool;
	private readonly BufferPool _smallBufferPool;
	private readonly string _rootPath;
	private readonly bool _resolvePathFlag;
	private readonly IFileSystem _fileSystem;
	private readonly PathSyntax _pathSyntax;
	private readonly ISshTransport _transport;

	private ISshStream _stream;
	private bool _legacyClient;
	/// <summary>
	/// Zero means INIT has not been processed yet; afterwards it holds the clamped version 1..4
	/// that every version-dependent branch tests.
	/// </summary>
	private int _protocolVersion;
	/// <summary>
	/// Starts as the transport's encoding and is switched to UTF-8 when version 4 is negotiated; it
	/// is applied to the request stream and to every packet built by SendPacket.
	/// </summary>
	private Encoding _textEncoding;

	/// <summary>
	/// The list index of an entry is the handle value sent on the wire; closed handles leave a null
	/// slot that StoreHandle reuses.
	/// </summary>
	private readonly List<OpenHandle> _handles;

	public SftpRequestHandler(ISshTransport transport, IFileSystem fileSystem) : base(StringLookup.GetString(121244))
	{
		// 65549 is 65536 data bytes plus 13 header bytes (length, type, request id, data length),
		// so the largest READ reply fits without growing.
		_largeBufferPool = new BufferPool(65549, 16);
		// Used for the fixed-size HANDLE (17 bytes) and OK STATUS (23 bytes) replies.
		_smallBufferPool = new BufferPool(256, 16);
		_handles = new List<OpenHandle>();

		// configuration
		_transport = transport;
		_textEncoding = transport.GetEncoding();
		_rootPath = transport.GetHomeDirectory();
		_resolvePathFlag = transport.GetOption<bool>(ConnectionPhase.PathResolution, false);
		_fileSystem = fileSystem;
		_pathSyntax = _fileSystem.GetPathSyntax();
	}

	protected override void OnOpen(ISshStream stream)
	{
		_stream = stream;
		// The legacy flag only affects how the long listing name is formatted for version 3 and
		// below.
		_legacyClient = stream.ClientVersion.StartsWith(StringLookup.GetString(130608));
	}

	protected override void OnError(Exception error)
	{
		_transport.ReportError(_stream, error);
	}

	/// <summary>
	/// Disposes every still-open file or enumeration with false when the session ends, skipping
	/// slots already freed by CLOSE, then empties the table.
	/// </summary>
	protected override void OnFinish()
	{
		// release all open handles
		foreach (var handle in _handles)
		{
			if (handle == null)
				continue;

			var options = handle.Options;
			if (options != null)
				options.Dispose3(false);
		}

		_handles.Clear();
	}

	/// <summary>
	/// An empty client path maps to the home directory itself; a path that the syntax cannot
	/// combine becomes a protocol error, which ProcessPacket reports as a Failure status carrying
	/// its message.
	/// </summary>
	private string MapPath(string path)
	{
		if (path.Length == 0)
			return _rootPath;

		try
		{
			return _pathSyntax.Combine(_rootPath, path);
		}
		catch (ArgumentException)
		{
			throw new SftpProtocolException(StringLookup.GetString(48535));
		}
	}

	/// <summary>
	/// Reuses the lowest free slot so handle numbers stay small; e.g. with slots [A, null, C] a new
	/// handle gets index 1, and with no free slot the list grows by one.
	/// </summary>
	private OpenHandle StoreHandle(bool isFile, string path, IFileOptions options, ModeFlags mode)
	{
		// find free slot
		int slot = -1;
		for (int i = 0; i < _handles.Count; i++)
		{
			if (_handles[i] == null)
			{
				slot = i;
				break;
			}
		}

		if (slot < 0)
		{
			slot = _handles.Count;
			_handles.Add(null);
		}

		var handle = new OpenHandle(slot, isFile, path, options, mode);
		_handles[slot] = handle;
		return handle;
	}

	/// <summary>
	/// A valid handle is a 4-byte string holding a big-endian slot index; any other length, an
	/// out-of-range index or a freed slot sends a Failure status and returns null, so callers just
	/// return without replying again.
	/// </summary>
	private OpenHandle GetHandle(BinaryBuffer stream, int requestId, out IFileOptions options)
	{
		int length = stream.ReadInt32BigEndian();
		if (length == 4)
		{
			int index = stream.ReadInt32BigEndian();
			if (index >= 0 && index < _handles.Count)
			{
				var handle = _handles[index];
				if (handle != null)
				{
					options = handle.Options;
					return handle;
				}
			}
		}

		SendStatus(requestId, ServerStatus.Failure, StringLookup.GetString(48413));

		options = null;
		return null;
	}

	/// <summary>
	/// Rejects handles that refer to an open file rather than a directory enumeration, replying
	/// with Failure.
	/// </summary>
	private IFileWriter GetDirectoryReader(BinaryBuffer stream, int requestId)
	{
		IFileOptions options;
		var handle = GetHandle(stream, requestId, out options);
		if (handle == null)
			return null;

		var result = options as IFileWriter;
		if (result == null)
			SendStatus(requestId, ServerStatus.Failure, StringLookup.GetString(107746));

		return result;
	}

	/// <summary>
	/// Counterpart of GetDirectoryReader for file handles; also hands back the OpenHandle so
	/// callers can track position and mode.
	/// </summary>
	private IFileStream GetFileStream(BinaryBuffer stream, int requestId, out OpenHandle handle)
	{
		IFileOptions options;
		handle = GetHandle(stream, requestId, out options);
		if (handle == null)
			return null;

		var result = options as IFileStream;
		if (result == null)
			SendStatus(requestId, ServerStatus.Failure, StringLookup.GetString(107658));

		return result;
	}

	/// <summary>
	/// Version 4 and above advertise access, create and modify times; older versions set only
	/// AccessTime, which in that layout carries both access and modify time.
	/// </summary>
	private RecordHeader2 CreateAttributes(ItemInfo info)
	{
		ChannelFlags flags = ChannelFlags.Size | ChannelFlags.Permissions;
		if (_protocolVersion >= 4)
			flags |= ChannelFlags.AccessTime | ChannelFlags.CreateTime | ChannelFlags.ModifyTime;
		else
			flags |= ChannelFlags.AccessTime;

		// 256 grants owner read; 128 grants owner write when the item is not read-only.
		// Devices and unknown types replace the value entirely rather than adding to it.
		uint permissions = 256u;
		// Example: a read-only regular file gets 256 | 32768 = 33024, a writable one 256 | 128 |
		// 32768 = 33152.
		if ((info.Flags & Permission.ReadOnly) == 0)
			permissions |= 128u;

		AlertLevel2 fileType;
		switch (info.ItemType)
		{
			case ItemType.Directory:
				permissions |= 16448u;
				fileType = AlertLevel2.Directory;
				break;
			case ItemType.File:
				permissions |= 32768u;
				fileType = AlertLevel2.Regular;
				break;
			case ItemType.Device:
				permissions = 24576u;
				fileType = AlertLevel2.Special;
				break;
			default:
				permissions = 0u;
				fileType = AlertLevel2.Unknown;
				break;
		}

		DateTime accessed = info.Accessed;
		DateTime modified = info.Modified;
		DateTime created = info.Created;

		return new RecordHeader2(_protocolVersion, flags, info.Size, 0, 0, null, null, permissions, fileType, created, accessed, modified);
	}

	/// <summary>
	/// The long listing name exists only for version 3 and below; the shared timestamp lets all
	/// entries of one batch format their dates against the same moment.
	/// </summary>
	private FieldEntry CreateEntry(ItemInfo info, DateTime now)
	{
		string longName;
		if (_protocolVersion >= 4)
			longName = null;
		else
			longName = PathFormatter.FormatListing(info, now, _legacyClient, _transport.UserName, 1);

		return new FieldEntry(info.Name, longName, CreateAttributes(info));
	}

	/// <summary>
	/// Converts client-sent attributes into an ItemInfo holding only size and times; permissions
	/// and owner fields are dropped, and item type stays null.
	/// </summary>
	private static ItemInfo ToItemInfo(RecordHeader2 attributes)
	{
		ChannelFlags flags = attributes.Flags;

		DateTime? accessed = null, created = null, modified = null;
		// Below version 4 a single AccessTime flag carries both access and modify times, so both
		// are taken together or not at all.
		if (attributes.Version < 4)
		{
			if ((flags & ChannelFlags.AccessTime) != 0)
			{
				accessed = attributes.Accessed;
				modified = attributes.Modified;
			}
		}
		else
		{
			if ((flags & ChannelFlags.AccessTime) != 0)
				accessed = attributes.Accessed;
			if ((flags & ChannelFlags.CreateTime) != 0)
				created = attributes.Created;
			if ((flags & ChannelFlags.ModifyTime) != 0)
				modified = attributes.Modified;
		}

		long? size = null;
		if ((flags & ChannelFlags.Size) != 0)
			size = attributes.Size;

		ItemType? itemType = null;

		return new ItemInfo(itemType, null, null, size, created, modified, accessed);
	}

	/// <summary>
	/// Create with Exclusive yields CreateNew, Create with Truncate yields CreateTruncate, plain
	/// Create yields OpenOrCreate; without Create, Exclusive or Truncate map to None, which
	/// HandleOpen rejects.
	/// </summary>
	private static Operation ToOperation(ModeFlags mode)
	{
		if ((mode & ModeFlags.Create) != 0)
		{
			if ((mode & ModeFlags.Exclusive) != 0)
				return Operation.CreateNew;

			if ((mode & ModeFlags.Truncate) != 0)
				return Operation.CreateTruncate;

			return Operation.OpenOrCreate;
		}

		if ((mode & ModeFlags.Exclusive) != 0)
			return Operation.None;

		if ((mode & ModeFlags.Truncate) != 0)
			return Operation.None;

		return Operation.OpenExisting;
	}

	/// <summary>
	/// Only the read and write bits matter here; append and text are kept on the OpenHandle
	/// instead.
	/// </summary>
	private static OpenFlags2 ToOpenFlags(ModeFlags mode)
	{
		OpenFlags2 result = OpenFlags2.None;

		if ((mode & ModeFlags.Read) != 0)
			result |= OpenFlags2.Read;

		if ((mode & ModeFlags.Write) != 0)
			result |= OpenFlags2.Write;

		return result;
	}

	/// <summary>
	/// Returning false refuses the frame: before INIT for any other message type, and later only
	/// when even the Failure reply for an unexpected exception cannot be sent.
	/// </summary>
	protected override bool ProcessPacket(BinaryBuffer stream)
	{
		var type = (ProtocolMessage)stream.ReadByte();
		if (_protocolVersion == 0)
		{
			// expecting INIT
			if (type != ProtocolMessage.Init)
				return false;

			HandleInit(stream);
			return true;
		}

		// Every post-INIT request starts with a 32-bit request id, which is echoed in its reply.
		int id = stream.ReadInt32BigEndian();

		try
		{
			switch (type)
			{
				case ProtocolMessage.Open:
					HandleOpen(stream, id);
					break;
				case ProtocolMessage.Close:
					HandleClose(stream, id);
					break;
				case ProtocolMessage.Read:
					HandleRead(stream, id);
					break;
				case ProtocolMessage.Write:
					HandleWrite(stream, id);
					break;
				case ProtocolMessage.LStat:
				case ProtocolMessage.FStat:
				case ProtocolMessage.Stat:
					HandleStat(stream, id, type);
					break;
				case ProtocolMessage.FSetStat:
					HandleFSetStat(stream, id);
					break;
				case ProtocolMessage.OpenDir:
					HandleOpenDir(stream, id);
					break;
				case ProtocolMessage.ReadDir:
					HandleReadDir(stream, id);
					break;
				case ProtocolMessage.Rename:
					// RENAME needs version 2 and READLINK or SYMLINK need version 3; on older
					// sessions they fall to the unsupported reply.
					if (_protocolVersion < 2)
						goto default;

					HandlePathRequest(stream, id, type);
					break;
				case ProtocolMessage.ReadLink:
				case ProtocolMessage.Symlink:
					if (_protocolVersion < 3)
						goto default;

					HandlePathRequest(stream, id, type);
					break;
				case ProtocolMessage.SetStat:
				case ProtocolMessage.Remove:
				case ProtocolMessage.MkDir:
				case ProtocolMessage.RmDir:
				case ProtocolMessage.RealPath:
					HandlePathRequest(stream, id, type);
					break;
				case ProtocolMessage.Extended:
					HandleExtended(stream, id, type);
					break;
				default:
					SendStatus(id, ServerStatus.OperationUnsupported, StringLookup.GetString(107703));
					break;
			}
		}
		catch (ItemStateException ex)
		{
			_transport.Log(LogLevel.Debug, StringLookup.GetString(107680), new object[] { ex.Message });
			SendStatus(id, ServerStatus.BadMessage, StringLookup.GetString(107842));
		}
		catch (SftpProtocolException ex)
		{
			_transport.Log(LogLevel.Debug, StringLookup.GetString(107877), new object[] { ex.Message });
			SendStatus(id, ServerStatus.Failure, ex.Message);
		}
		catch (ErrorCodeException ex)
		{
			// A nonzero sub-code with no error kind is logged together with the sub-code; either
			// way SendErrorStatus maps the kind to a status.
			if (ex.SubCode != 0 && ex.ErrorCode == ErrorKind.None)
				_transport.Log(LogLevel.Verbose, StringLookup.GetString(107788), new object[] { ex.Message, ex.SubCode });
			else
				_transport.Log(LogLevel.Verbose, StringLookup.GetString(115744), new object[] { ex.Message });

			SendErrorStatus(id, ex);
		}
		catch (Exception ex)
		{
			// Unexpected exceptions go to the transport's error report, and the client still gets
			// a generic Failure for this request id.
			OnError(ex);
			try
			{
				SendStatus(id, ServerStatus.Failure, StringLookup.GetString(130923));
			}
			catch
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Dispatches by the extension name that follows the id; an absent or unrecognized name gets an
	/// OperationUnsupported status.
	/// </summary>
	private void HandleExtended(BinaryBuffer stream, int id, ProtocolMessage type)
	{
		string name = stream.ReadBlockString();

		if (name != null)
		{
			if (name == StringLookup.GetString(107811))
			{
				HandleFsync(stream, id);
				return;
			}

			if (name == StringLookup.GetString(107985))
			{
				HandleCheckFileName(stream, id);
				return;
			}

			if (name == StringLookup.GetString(107969))
			{
				HandleCheckFileHandle(stream, id);
				return;
			}
		}

		SendStatus(id, ServerStatus.OperationUnsupported, StringLookup.GetString(108015));
	}

	private void HandleCheckFileHandle(BinaryBuffer stream, int id)
	{
		IFileOptions options;
		var handle = GetHandle(stream, id, out options);
		if (handle == null)
			return;

		var file = options as IFileStream;
		if (file == null)
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(107919));
			return;
		}

		ComputeCheckFile(stream, id, file);
	}

	/// <summary>
	/// Opens the named file read-only just for the hash and disposes it in finally, even when
	/// ComputeCheckFile fails or sends an error status.
	/// </summary>
	private void HandleCheckFileName(BinaryBuffer stream, int id)
	{
		string path = MapPath(ReadPath(stream));
		IFileStream file = _fileSystem.OpenFile(path, Operation.OpenExisting, OpenFlags2.Read);

		try
		{
			ComputeCheckFile(stream, id, file);
		}
		finally
		{
			file.Dispose3(true);
		}
	}

	/// <summary>
	/// Reads the hash algorithm list, start offset, length and block size from the request. A block
	/// size of 1 to 255 is refused, while 0 hashes the whole range as one block.
	/// </summary>
	private void ComputeCheckFile(BinaryBuffer stream, int id, IFileStream file)
	{
		string hashNames = stream.ReadBlockString();
		ulong start = stream.ReadUInt64BigEndian();
		ulong length = stream.ReadUInt64BigEndian();

		// block size value zero (0) indicates that the hash is calculated over the entire range
		uint blockSize = stream.ReadUInt32BigEndian();
		if (blockSize > 0 && blockSize < 256)
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(107950));
			return;
		}

		// Picks the first name in the client's comma-separated list that maps to a supported
		// algorithm; e.g. with "a,b,c" and only b supported, b is used.
		var hashId = hashNames.Split(',')
			.Select(x => AlgorithmNames.GetHashAlgorithmId(x))
			.FirstOrDefault(x => HashComputer2.IsSupportedWithFlag(x, true));

		if (hashId == default(HashingAlgorithmId))
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108104));
			return;
		}

		// Offsets above long.MaxValue cannot be passed on as a signed offset; the
		// NotSupportedException reaches the generic handler in ProcessPacket and becomes a Failure
		// status.
		if (start > long.MaxValue)
			throw new NotSupportedException(string.Concat(StringLookup.GetString(108139), long.MaxValue, StringLookup.GetString(108054)));

		byte[] hash = HashComputer.ComputeHash(file, hashId, (long)start, length, blockSize);
		string name = AlgorithmNames.GetHashName(hashId);
		var reply = new BlobOperation(name, hash);
		SendPacket(id, reply);
	}

	/// <summary>
	/// Negotiates the version, chooses the extension name/value pairs to advertise and sends
	/// VERSION, which carries no request id.
	/// </summary>
	private void HandleInit(BinaryBuffer stream)
	{
		int version = stream.ReadInt32BigEndian();
		// Clamps the client's version to 1..4: a client asking for 6 gets 4, one sending 0 or a
		// negative value gets 1.
		_protocolVersion = Math.Max(1, Math.Min(version, 4));

		// determine available extensions
		var exts = new List<string>();

		if (_protocolVersion > 3)
		{
			_textEncoding = Encoding.UTF8;

			exts.Add(StringLookup.GetString(108066));
			exts.Add(CoreUtilities.NewLineText);
		}
		else
		{
			exts.Add(StringLookup.GetString(108034));
			exts.Add(CoreUtilities.NewLineText);
			exts.Add(StringLookup.GetString(108082));
			exts.Add(_textEncoding.WebName);
		}

		if (_pathSyntax.SupportsVolumes)
		{
			exts.Add(StringLookup.GetString(107811));
			exts.Add(StringLookup.GetString(32134));
		}

		// send VERSION message with extensions
		var initPacket = new PairListOperation(_protocolVersion, exts.ToArray());

		// From here on, strings read from this request stream use the negotiated encoding.
		stream.Encoding = _textEncoding;

		SendPacket(null, initPacket);
	}

	private void HandleOpenDir(BinaryBuffer stream, int id)
	{
		string path = ReadPath(stream);
		path = MapPath(path);

		IFileWriter reader = _fileSystem.EnumerateItems(path, StringLookup.GetString(48888));

		var handle = StoreHandle(false, path, reader, ModeFlags.None);
		SendHandle(id, handle.Index);
	}

	/// <summary>
	/// Validates the mode before touching the file system, then opens the mapped path and returns a
	/// new handle; any failure from OpenFile propagates to ProcessPacket.
	/// </summary>
	private void HandleOpen(BinaryBuffer stream, int id)
	{
		string rawPath = ReadPath(stream);
		var mode = (ModeFlags)stream.ReadUInt32BigEndian();

		// Only the low seven mode bits are accepted; e.g. a mode of 0x100 is refused.
		if (((uint)mode & 0xFFFFFF80u) != 0)
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108250));
			return;
		}

		// attributes are read but not applied
		new RecordHeader2(stream, _protocolVersion);

		// The attribute block was parsed only to move past it in the stream; its values are not
		// applied to the new file.
		Operation operation = ToOperation(mode);
		if (operation == Operation.None)
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108286));
			return;
		}

		OpenFlags2 openFlags = ToOpenFlags(mode);
		if (openFlags == OpenFlags2.None)
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108262));
			return;
		}

		string path = MapPath(rawPath);

		IFileStream file = _fileSystem.OpenFile(path, operation, openFlags);

		var handle = StoreHandle(true, path, file, mode);
		SendHandle(id, handle.Index);
	}

	/// <summary>
	/// The stream or enumeration is disposed before the slot is cleared, so the index can be reused
	/// by the next open.
	/// </summary>
	private void HandleClose(BinaryBuffer stream, int id)
	{
		IFileOptions options;
		var handle = GetHandle(stream, id, out options);
		if (handle == null)
			return;

		options.Dispose3(true);
		_handles[handle.Index] = null;

		SendStatusOk(id);
	}

	/// <summary>
	/// Serves up to 64 KiB, writing file data straight after the 13-byte header in a pooled buffer
	/// to avoid a copy. Append handles are refused for reading.
	/// </summary>
	private void HandleRead(BinaryBuffer stream, int id)
	{
		OpenHandle handle;
		var file = GetFileStream(stream, id, out handle);
		if (file == null)
			return;

		if (handle.IsAppend)
		{
			SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108172));
			return;
		}

		long offset = stream.ReadInt64BigEndian();
		// Text handles ignore the client offset and read sequentially; binary handles seek only
		// when the offset differs from the tracked position, so sequential reads skip the seek.
		if (!handle.IsText && offset != handle.Position)
			handle.Position = file.Seek(Origin.Begin, offset);

		// A request for 1,000,000 bytes is trimmed to 65536.
		int count = Math.Min(stream.ReadInt32BigEndian(), MaxDataLength);

		var packet = _largeBufferPool.Rent();
		packet.EnsureCapacity(13 + count);
		byte[] buf = packet.GetBuffer();

		int total = 0;
		bool eof = false;
		while (count > 0)
		{
			// Short reads are repeated until the request is filled; a zero-byte read means end of
			// file and stops the loop with whatever was gathered.
			int r = file.Read(buf, 13 + total, count);
			if (r == 0)
			{
				eof = true;
				break;
			}

			count -= r;
			total += r;
			handle.Position += r;
		}

		// End of file is reported as an EOF status only when nothing was read; a partial block is
		// still sent as DATA.
		if (eof && total == 0)
		{
			SendStatus(id, ServerStatus.Eof, StringLookup.GetString(108208));
			return;
		}

		// DATA packet header
		ByteArrayUtilities.WriteInt32BigEndian(buf, 0, total + 9);
		// The length field counts type, request id and data-length fields (9 bytes) plus the data;
		// e.g. 100 data bytes give 109 and a 113-byte packet.
		buf[4] = 103;
		ByteArrayUtilities.WriteInt32BigEndian(buf, 5, id);
		ByteArrayUtilities.WriteInt32BigEndian(buf, 9, total);

		packet.Length = 13 + total;

		SendBuffer(packet);
	}

	/// <summary>
	/// Append handles always write at the current end of file, ignoring the client offset; text
	/// handles never seek.
	/// </summary>
	private void HandleWrite(BinaryBuffer stream, int id)
	{
		OpenHandle handle;
		var file = GetFileStream(stream, id, out handle);
		if (file == null)
			return;

		long offset = stream.ReadInt64BigEndian();

		if (handle.IsAppend)
		{
			handle.Position = file.Seek(Origin.End, 0L);
		}
		else if (!handle.IsText && offset != handle.Position)
		{
			handle.Position = file.Seek(Origin.Begin, offset);
		}

		int count = stream.ReadInt32BigEndian();

		// Data is written straight from the request buffer; the declared count must fit in what
		// remains of the frame, otherwise BadMessage is sent and nothing is written.
		byte[] buf = stream.GetBuffer();
		int position = stream.Position2;
		int available = stream.Length - position;

		if (count < 0 || count > available)
		{
			SendStatus(id, ServerStatus.BadMessage, StringLookup.GetString(108195));
			return;
		}

		file.Write(buf, position, count);

		handle.Position += count;

		SendStatusOk(id);
	}

	/// <summary>
	/// Batches entries until their combined size reaches 16384 bytes or the batch holds 65 entries;
	/// an empty batch means the enumeration is finished and yields an EOF status.
	/// </summary>
	private void HandleReadDir(BinaryBuffer stream, int id)
	{
		var reader = GetDirectoryReader(stream, id);
		if (reader == null)
			return;

		var now = DateTime.Now;
		var entries = new List<FieldEntry>();
		var list = new EntryListOperation(entries);
		int size = 0;

		do
		{
			ItemInfo info = reader.ReadNext();
			if (info == null)
				break;

			var entry = CreateEntry(info, now);
			entries.Add(entry);
			size += entry.Size;
			if (entries.Count > 64)
				break;
		} while (size < 16384);

		if (entries.Count > 0)
		{
			SendPacket(id, list);
			return;
		}

		SendStatus(id, ServerStatus.Eof, StringLookup.GetString(108357));
	}

	/// <summary>
	/// Handles path-based requests; the first path is read and mapped before the switch, and cases
	/// that break fall through to a single OK status, while READLINK, SYMLINK and REALPATH reply
	/// themselves and return.
	/// </summary>
	private void HandlePathRequest(BinaryBuffer stream, int id, ProtocolMessage type)
	{
		string path = ReadPath(stream);
		path = MapPath(path);

		ItemInfo info;

		switch (type)
		{
			case ProtocolMessage.ReadLink:
				SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108403));
				return;
			case ProtocolMessage.Symlink:
				SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108388));
				return;
			case ProtocolMessage.Remove:
				_fileSystem.DeleteFile(path);
				break;
			case ProtocolMessage.MkDir:
				// MKDIR accepts attributes but refuses any that carry a size.
				info = ToItemInfo(new RecordHeader2(stream, _protocolVersion));
				if ((info.Fields & Flags2.Size) != 0)
				{
					SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108300));
					return;
				}

				_fileSystem.CreateDirectory(path);
				break;
			case ProtocolMessage.RmDir:
				_fileSystem.DeleteDirectory(path);
				break;
			case ProtocolMessage.RealPath:
				// REALPATH answers with the mapped, resolved path in a one-entry NAME reply
				// instead of a status.
				SendPacket(id, new EntryListOperation(new FieldEntry(_protocolVersion, path)));
				return;
			case ProtocolMessage.Rename:
				string newPath = ReadPath(stream);
				newPath = MapPath(newPath);
				_fileSystem.MoveItem(path, newPath);
				break;
			case ProtocolMessage.SetStat:
				info = ToItemInfo(new RecordHeader2(stream, _protocolVersion));
				_fileSystem.SetItemInfo(path, info);
				break;
			default:
				SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108336));
				break;
		}

		SendStatusOk(id);
	}

	/// <summary>
	/// STAT and LSTAT read a path, and FSTAT reuses the path stored with the handle, so all three
	/// end in the same GetItemInfo lookup.
	/// </summary>
	private void HandleStat(BinaryBuffer stream, int id, ProtocolMessage type)
	{
		string path;

		switch (type)
		{
			case ProtocolMessage.LStat:
			case ProtocolMessage.Stat:
				path = ReadPath(stream);
				path = MapPath(path);
				break;
			case ProtocolMessage.FStat:
				IFileOptions options;
				var handle = GetHandle(stream, id, out options);
				if (handle == null)
					return;

				path = handle.Path;
				break;
			default:
				SendStatus(id, ServerStatus.Failure, StringLookup.GetString(108336));
				return;
		}

		// requested attribute flags are ignored
		if (_protocolVersion >= 4)
			stream.ReadUInt32BigEndian();

		ItemInfo info = _fileSystem.GetItemInfo(path);
		if (info == null)
		{
			SendStatus(id, ServerStatus.NoSuchFile, StringLookup.GetString(48460));
			return;
		}

		RecordHeader2 attributes = CreateAttributes(info);
		SendPacket(id, new EntryOperation(attributes));
	}

	/// <summary>
	/// Applies size and times to the open object behind the handle, not through a path lookup.
	/// </summary>
	private void HandleFSetStat(BinaryBuffer stream, int id)
	{
		IFileOptions options;
		var handle = GetHandle(stream, id, out options);
		if (handle == null)
			return;

		var attributes = new RecordHeader2(stream, _protocolVersion);
		ItemInfo info = ToItemInfo(attributes);
		options.SetItemInfo(info);

		SendStatusOk(id);
	}

	/// <summary>
	/// Flushes the open file; an IFileStream that cannot flush reports OperationUnsupported instead
	/// of failing the session.
	/// </summary>
	public void HandleFsync(BinaryBuffer stream, int id)
	{
		OpenHandle handle;
		var file = GetFileStream(stream, id, out handle);
		if (file == null)
			return;

		try
		{
			file.Flush();
		}
		catch (NotSupportedException)
		{
			SendStatus(id, ServerStatus.OperationUnsupported, StringLookup.GetString(108511));
			return;
		}

		SendStatusOk(id);
	}

	/// <summary>
	/// Logs the client path as received, then normalizes it with the file system's path syntax
	/// before MapPath combines it with the home directory.
	/// </summary>
	private string ReadPath(BinaryBuffer stream)
	{
		string path = stream.ReadBlockStringRaw();

		_transport.Log(LogLevel.Verbose, StringLookup.GetString(108523), new object[] { path });

		path = PathFormatter.ResolvePath(path, _pathSyntax, _resolvePathFlag);
		return path;
	}

	/// <summary>
	/// Maps file system error kinds to SFTP status codes; a missing path is NoSuchPath only from
	/// version 4 on and NoSuchFile before.
	/// </summary>
	private void SendErrorStatus(int requestId, ErrorCodeException ex)
	{
		ServerStatus status;

		switch (ex.ErrorCode)
		{
			case ErrorKind.PathNotFound:
				status = _protocolVersion >= 4 ? ServerStatus.NoSuchPath : ServerStatus.NoSuchFile;
				break;
			case ErrorKind.NotFound:
				status = ServerStatus.NoSuchFile;
				break;
			case ErrorKind.AccessDenied:
			case ErrorKind.ReadOnly:
				status = ServerStatus.PermissionDenied;
				break;
			case ErrorKind.InvalidHandle:
				status = ServerStatus.InvalidHandle;
				break;
			case ErrorKind.AlreadyExists:
				status = ServerStatus.FileAlreadyExists;
				break;
			default:
				status = ServerStatus.Failure;
				break;
		}

		SendStatus(requestId, status, ex.Message);
	}

	private void SendStatus(int requestId, ServerStatus status, string message)
	{
		// older protocol versions only know the basic status codes
		if (_protocolVersion < 4 && status > ServerStatus.OperationUnsupported)
			status = ServerStatus.Failure;

		SendPacket(requestId, new TaggedStringOperation(status, message));
	}

	/// <summary>
	/// Builds the HANDLE reply by hand: 13 bytes after the length field (type, id, string length 4,
	/// slot index), 17 bytes in total.
	/// </summary>
	private void SendHandle(int requestId, int handle)
	{
		var packet = _smallBufferPool.Rent();
		byte[] buf = packet.GetBuffer();

		ByteArrayUtilities.WriteInt32BigEndian(buf, 0, 13);
		buf[4] = 102;
		ByteArrayUtilities.WriteInt32BigEndian(buf, 5, requestId);
		ByteArrayUtilities.WriteInt32BigEndian(buf, 9, 4);
		ByteArrayUtilities.WriteInt32BigEndian(buf, 13, handle);

		packet.Length = 17;

		SendBuffer(packet);
	}

	/// <summary>
	/// Builds an OK STATUS reply by hand: type, id, status code 0, the two-byte message "OK" and an
	/// empty language tag, 19 bytes after the length field and 23 in total.
	/// </summary>
	private void SendStatusOk(int requestId)
	{
		var packet = _smallBufferPool.Rent();
		byte[] buf = packet.GetBuffer();

		ByteArrayUtilities.WriteInt32BigEndian(buf, 0, 19);
		buf[4] = 101;
		ByteArrayUtilities.WriteInt32BigEndian(buf, 5, requestId);
		ByteArrayUtilities.WriteInt32BigEndian(buf, 9, 0);
		ByteArrayUtilities.WriteInt32BigEndian(buf, 13, 2);
		buf[17] = (byte)'O';
		buf[18] = (byte)'K';
		ByteArrayUtilities.WriteInt32BigEndian(buf, 19, 0);

		packet.Length = 23;

		SendBuffer(packet);
	}

	/// <summary>
	/// Serializes any other reply: a zero length placeholder, the type byte, the optional request
	/// id, then the operation body, after which the length is patched in.
	/// </summary>
	private void SendPacket(int? requestId, Operation2 operation)
	{
		var packet = _largeBufferPool.Rent();
		packet.Encoding = _textEncoding;

		packet.Length = 0;
		packet.WriteInt32BigEndian(0);
		packet.WriteByte((byte)operation.Kind);
		if (requestId.HasValue)
			packet.WriteInt32BigEndian(requestId.Value);

		operation.Write(packet);

		byte[] buf = packet.GetBuffer();
		int length = packet.Length;
		length -= 4;
		// Only the low three bytes of the length are written and byte 0 keeps the placeholder's
		// zero, so replies must stay below 16 MiB; e.g. a 23-byte packet gets length 19.
		buf[1] = (byte)(length >> 16 & 255);
		buf[2] = (byte)(length >> 8 & 255);
		buf[3] = (byte)(length & 255);
		length += 4;

		packet.Length = length;

		SendBuffer(packet);
	}

	/// <summary>
	/// The segment points into the pooled packet, so the packet is disposed in the completion
	/// callback and not before.
	/// </summary>
	private void SendBuffer(BinaryBuffer packet)
	{
		byte[] buf = packet.GetBuffer();

		SendAsync(new ArraySegment<byte>(buf, 0, packet.Length), error =>
		{
			try
			{
				// Send errors are handed to OnError on a thread-pool thread, and anything thrown
				// inside the callback is swallowed.
				packet.Dispose();

				if (error != null)
					ThreadPoolQueue.QueueWorkItem(state => OnError(error));
			}
			catch
			{
			}
		});
	}

	/// <summary>
	/// Raised for malformed client paths; ProcessPacket sends its message back as a Failure status.
	/// </summary>
	private class SftpProtocolException : Exception
	{
		public SftpProtocolException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// State for one open handle: the mapped path for FSTAT, the open object, and the append and
	/// text flags taken from the open mode.
	/// </summary>
	private class OpenHandle
	{
		public readonly int Index;
		public readonly bool IsFile;
		public readonly string Path;
		public readonly IFileOptions Options;
		public readonly bool IsAppend;
		public readonly bool IsText;
		/// <summary>
		/// Tracks where the underlying stream is so reads and writes at the expected offset skip a
		/// seek; it is updated by every read, write and seek.
		/// </summary>
		public long Position;

		public OpenHandle(int index, bool isFile, string path, IFileOptions options, ModeFlags mode)
		{
			Index = index;
			IsFile = isFile;
			Path = path;
			Options = options;

			IsAppend = (mode & ModeFlags.Append) != 0;
			IsText = (mode & ModeFlags.Text) != 0;
		}
	}
}
