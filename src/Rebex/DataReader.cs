/*
 * DataReader walks a byte range with a position and a remaining count, decoding big-endian
 * integers and length-prefixed byte strings. SerializableBase writes the matching encodings into
 * an EncodedMemoryStream, which carries the text encoding used for strings. SafeSerializer records
 * named values by passing each through a BinaryFormatter into a stream held by a storage object.
 * That storage is either an Exception subclass driven by safe-serialization events or a plain
 * ISerializable, with a fallback to the plain one when the runtime rejects the first. State is
 * captured when the storage is serialized and is replayed into an object through Flush.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

class DataReader
{
	public const string NotEnoughDataMessage = "Not enough data.";
	public const string DataTooLongMessage = "Data too long.";
	public const string InvalidDataMessage = "Invalid data.";

	readonly System.Text.Encoding encoding;
	readonly byte[] buffer;
	/// <summary>
	/// position is the absolute index of the next unread byte; remaining counts bytes left in the
	/// caller's window, so reads stop at offset plus count rather than at the array's end.
	/// </summary>
	int position;

	int remaining;

	public byte[] GetBuffer() { return this.buffer; }

	public int Position { get { return this.position; } }

	public int Remaining { get { return this.remaining; } }

	/// <summary>
	/// No bounds are checked here; later reads trust remaining and index buffer directly, so offset
	/// and count must fit inside buffer.
	/// </summary>
	public DataReader(byte[] buffer, int offset, int count, System.Text.Encoding encoding)
	{
		this.buffer = buffer;
		this.position = offset;
		this.remaining = count;
		this.encoding = encoding;
	}

	public byte ReadByte()
	{
		// ReadByte, ReadUInt32 and ReadBytes check remaining before moving, so a failed call
		// leaves the reader where it was.
		if (this.remaining < 1) throw new System.InvalidOperationException(StringLookup.GetString(30862));

		var value = (byte)buffer[this.position];
		this.position += 1;
		this.remaining -= 1;

		return value;
	}

	public bool ReadBool() { return this.ReadByte() != 0; }

	public int ReadInt32() { return (int)this.ReadUInt32(); }

	public uint ReadUInt32()
	{
		if (this.remaining < 4) throw new System.InvalidOperationException(StringLookup.GetString(30862));

		// Big-endian: bytes 01 02 03 04 give 0x01020304, which is 16909060. Each byte is below
		// 0x100, so the multiplications act as shifts and cannot overflow a uint.
		var value = (uint)((uint)buffer[this.position] * 0x1000000 + (uint)buffer[this.position + 1] * 0x10000 + (uint)buffer[this.position + 2] * 0x100 + (uint)buffer[this.position + 3]);
		this.position += 4;
		this.remaining -= 4;

		return value;
	}

	public long ReadInt64() { return (long)this.ReadUInt64(); }

	public ulong ReadUInt64()
	{
		// The high word comes first; if the second half fails, the first four bytes stay consumed.
		uint high = this.ReadUInt32();
		uint low = this.ReadUInt32();

		// High 0x00000001 and low 0x00000002 give 0x0000000100000002, which is 4294967298.
		ulong value = ((ulong)high << 32) + low;
		return value;
	}

	public byte[] ReadBytes(int count)
	{
		if (this.remaining < count) throw new System.InvalidOperationException(StringLookup.GetString(30862));

		var result = new byte[count];

		Array.Copy(this.buffer, this.position, result, 0, count);
		this.position += count;
		this.remaining -= count;

		return result;
	}

	/// <summary>
	/// Reads the form that WriteEncodedBytes produces: a big-endian length followed by the bytes,
	/// possibly with one leading zero added so the first byte stays below 0x80.
	/// </summary>
	public byte[] ReadCountedBytes(bool positive)
	{
		uint length = this.ReadUInt32();

		if (length > 0xFFFF) throw new System.InvalidOperationException(StringLookup.GetString(78858));
		if (this.remaining < (long)(ulong)length) throw new System.InvalidOperationException(StringLookup.GetString(30862));

		// Returning here means the sign checks below only run when at least one byte belongs to
		// the value.
		if (length == 0) return new byte[0];

		// With positive set, a first byte of 0x80 or more is rejected and a leading 00 is dropped:
		// length 3 with bytes 00 FF 10 returns FF 10.
		if (positive)
		{
			if (this.buffer[this.position] >= 0x80) throw new System.InvalidOperationException(StringLookup.GetString(125232));
			if (this.buffer[this.position] == 0)
			{
				length--;
				this.position++; this.remaining--;
			}
		}
		return this.ReadBytes((int)length);
	}

	public byte[] ReadSmallBytes()
	{
		uint length = this.ReadUInt32();
		if (length > 0x10000) throw new System.InvalidOperationException(StringLookup.GetString(78858));
		if (this.remaining < (long)(ulong)length) throw new System.InvalidOperationException(StringLookup.GetString(30862));
		return this.ReadBytes((int)length);
	}
	/// <summary>
	/// Decodes with the reader's encoding and drops control characters below space, except newline,
	/// carriage return and tab. For example, A, 0x01, tab, B gives A, tab, B.
	/// </summary>
	public string ReadString()
	{
		var bytes = ReadSmallBytes();
		string text = encoding.GetString(bytes, 0, bytes.Length);

		StringBuilder builder = new StringBuilder();
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			switch (c)
			{
				case '\n':
				case '\r':
				case '\t':
					break;
				default:
					if (c < ' ') continue;
					break;
			}

			builder.Append(c);
		}

		return builder.ToString();
	}

	/// <summary>
	/// Trailing commas are trimmed before splitting: "a,b," gives a and b, while "a,,b" keeps an
	/// empty middle entry. A lone comma passes the emptiness check and yields one empty string.
	/// </summary>
	public string[] ReadStringArray()
	{
		var text = this.ReadString();
		if (text.Length == 0) return new string[0];
		return text.TrimEnd(',').Split(',');
	}

	public byte[] ReadRemainingBytes() { return this.ReadBytes(this.remaining); }
}

class EncodedMemoryStream : MemoryStream
{
	System.Text.Encoding encoding;
	
	public EncodedMemoryStream(System.Text.Encoding encoding) { this.encoding = encoding; }

	public System.Text.Encoding Encoding { get { return this.encoding; } set { this.encoding = value; } }
}

internal abstract class SerializableBase
{
	bool marked;

	public bool IsMarked { get { return this.marked; } set { this.marked = value; } }
	
	/// <summary>
	/// Subclasses override this to emit their fields; without an override, ToBytes fails with
	/// NotSupportedException.
	/// </summary>
	public virtual void WriteTo(EncodedMemoryStream stream) { throw new System.NotSupportedException(); }

	public byte[] ToBytes(System.Text.Encoding encoding)
	{
		var stream = new EncodedMemoryStream(encoding);
		this.WriteTo(stream);
		return stream.ToArray();
	}

	public static void WriteByte2(EncodedMemoryStream stream, byte value)
	{
		stream.WriteByte(value);
	}
	public static void WriteBool(EncodedMemoryStream stream, bool value)
	{
		stream.WriteByte(value ? (byte)1 : (byte)0);
	}
	public static void WriteUInt32(EncodedMemoryStream stream, uint value)
	{
		stream.WriteByte((byte)((value >> 24) & 0xff));
		stream.WriteByte((byte)((value >> 16) & 0xff));
		stream.WriteByte((byte)((value >> 8) & 0xff));
		stream.WriteByte((byte)((value) & 0xff));
	}
	/// <summary>
	/// The cast keeps the two's-complement bits, so -1 is written as eight FF bytes, which
	/// ReadInt64 turns back into -1.
	/// </summary>
	public static void WriteInt64(EncodedMemoryStream stream, long value)
	{
		ulong unsignedValue = (ulong)value;
		WriteUInt32(stream, (uint)((unsignedValue >> 32) & 0xffffffff));
		WriteUInt32(stream, (uint)((unsignedValue) & 0xffffffff));
	}
	/// <summary>
	/// Counterpart of ReadCountedBytes with positive set. An empty value, or one starting at 0x80
	/// or more, gets a counted zero byte in front, so FF 10 becomes length 3 then 00 FF 10, and an
	/// empty array becomes length 1 then 00.
	/// </summary>
	public static void WriteEncodedBytes(EncodedMemoryStream stream, byte[] value)
	{
		int length = value.Length;

		if (length == 0 || value[0] >= 0x80)
		{
			WriteUInt32(stream, (uint)(length + 1));
			stream.WriteByte(0);
		}
		else
		{
			WriteUInt32(stream, (uint)length);
		}

		if (value != null) stream.Write(value, 0, value.Length);
	}
	public static void WriteBytes(EncodedMemoryStream stream, byte[] value, bool omitLength)
	{
		if (!omitLength) WriteUInt32(stream, (uint)value.Length);
		stream.Write(value, 0, value.Length);
	}
	public static void WriteSegment(EncodedMemoryStream stream, byte[] value, int offset, int count, bool omitLength)
	{
		if (offset < 0) throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), offset, StringUtilities.Format(StringLookup.GetString(125218), offset));
		if (count < 0) throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringUtilities.Format(StringLookup.GetString(125387), count));
		if (!omitLength) WriteUInt32(stream, (uint)count);
		stream.Write(value, offset, count);
	}
	public static void WriteStrings(EncodedMemoryStream stream, string[] values)
	{
		WriteString(stream, string.Join(StringLookup.GetString(14358), values));
	}
	public static void WriteString(EncodedMemoryStream stream, string value)
	{
		var bytes = stream.Encoding.GetBytes(value);
		WriteBytes(stream, bytes, false);
	}
	/// <summary>
	/// Each element is written by its runtime type: strings with a length prefix, uint as four
	/// bytes. An unsupported element throws NotSupportedException after the earlier elements have
	/// already been written.
	/// </summary>
	public static void WriteObjects(EncodedMemoryStream stream, object[] values)
	{
		if (values == null) return;
		foreach (object value in values)
		{
			if (value is string) WriteString(stream, (string)value);
			else if (value is uint) WriteUInt32(stream, (uint)value);
			else throw new NotSupportedException();
		}
	}
	public static string ToHexString(byte[] value)
	{
		string hex = BitConverter.ToString(value).Replace(StringLookup.GetString(21872), "").TrimStart('0');
		if (hex.Length == 0) return StringLookup.GetString(125152);
		return hex;
	}
}




namespace Rebex
{
	[Serializable]
	class SafeSerializer
	{
		/// <summary>
		/// Static, so shared by all instances: once PseudoExceptionStorage throws
		/// PlatformNotSupportedException, later serializers go straight to SimpleStorage.
		/// </summary>
		private static bool _safeSerializationDataNotSupported;
		private SafeSerializer.IStorage _storage;
		[NonSerialized] private ISafeSerializable _object;
		[NonSerialized] private MemoryStream _stream;
		[NonSerialized] private Dictionary<string, object> _values;
		[NonSerialized] private System.Runtime.Serialization.Formatters.Binary.BinaryFormatter _formatter;

		private IStorage CreateStorage()
		{
			return new SimpleStorage(this);
		}

		/// <summary>
		/// PseudoExceptionStorage is tried only when CoreUtilities.HasRuntimeType is false and the
		/// static flag is unset; in every other case SimpleStorage is used.
		/// </summary>
		public SafeSerializer(ISafeSerializable serializableObject)
		{
			this._object = serializableObject;

			if (!CoreUtilities.HasRuntimeType)
			{
				if (_safeSerializationDataNotSupported)
				{
					// use SimpleStorage
				}
				else
				{
					try
					{
						_storage = new PseudoExceptionStorage(this);
					}
					catch (PlatformNotSupportedException)
					{
						_safeSerializationDataNotSupported = true;
					}
				}
			}
			if (_storage == null) _storage = CreateStorage();
			this.Initialize();
		}

		/// <summary>
		/// The storage calls this while it is being serialized. It points _stream at the storage
		/// data, clears the name table and calls the object's LoadFrom with this serializer, so
		/// AddValue writes into that stream; the stream is detached afterwards.
		/// </summary>
		void SerializeState()
		{
			this._stream = this._storage.Data;
			this.ClearValues();
			this._object.LoadFrom(this);
			this._stream = null;
		}

		/// <summary>
		/// Replays captured state. It rebinds the storage and the object, reads every name/value
		/// pair from the start of the stream into the table, and calls SaveTo so the object can
		/// fetch the values with GetValue. It then empties the stream and table and returns a new
		/// serializer.
		/// </summary>
		public SafeSerializer Flush(ISafeSerializable serializableObject)
		{
			// Both storages keep their owner in a non-serialized field, so a deserialized storage
			// must be rebound before it can call SerializeState.
			this._storage.SetOwner(this);
			this._object = serializableObject;
			this.Initialize();

			var stream = this._storage.Data;
			stream.Position = 0;

			this.ReadValues(stream);
			this._object.SaveTo(this);

			stream.SetLength(0);

			this.ClearValues();

			return new SafeSerializer(serializableObject);
		}

		void Initialize()
		{
			this._values = new System.Collections.Generic.Dictionary<string, object>();
			this._formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
		}

		void ClearValues()
		{
			this._values.Clear();
		}

		void ReadValues(Stream stream)
		{
			while (stream.Position < stream.Length)
			{
				var name = (string)this._formatter.Deserialize(stream);
				var value = this._formatter.Deserialize(stream);
				this._values.Add(name, value);
			}
		}

		public void AddValue(string name, object value)
		{
			// Names must be unique within one capture. The table stores each name with a null
			// value only to detect duplicates, because the values themselves go straight to the
			// stream.
			if (this._values.ContainsKey(name)) throw new InvalidOperationException(StringLookup.GetString(125424));
			// A null value is replaced by a serializable NullObject marker so GetValue can tell it
			// apart from the null placeholder entries.
			if (value == null) value = new NullObject();

			this._values.Add(name, null);
			this._formatter.Serialize(this._stream, name);
			this._formatter.Serialize(this._stream, value);
		}

		public T GetValue<T>(string name)
		{
			return (T)GetValue(name, typeof(T));
		}
		public object GetValue(string name, Type type)
		{
			var value = this._values[name];
			if (value == null) throw new InvalidOperationException(StringLookup.GetString(125340));

			var nullObject = value as NullObject;
			if (nullObject != null) value = null;

			// A stored null is accepted only for reference types and Nullable<T>: requesting int
			// throws, while int? or string returns null.
			if (value == null)
			{
				if (!type.IsValueType || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					// ok
				}
				else
				{
					throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(125312), type.FullName));
				}
			}
			else
			{
				// A non-null value must be assignable to the requested type: asking for object
				// always succeeds, but asking for int when a long was stored throws.
				if (!type.IsAssignableFrom(value.GetType())) throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(125516), type.FullName));
			}

			return value;
		}


		[Serializable]
		class SimpleStorage : IStorage, System.Runtime.Serialization.ISerializable
		{
			MemoryStream _stream;
			[System.NonSerialized] SafeSerializer _owner;

			public SimpleStorage(SafeSerializer owner)
			{
				this._owner = owner;
				_stream = new MemoryStream();
			}

			void IStorage.SetOwner(SafeSerializer owner) { this._owner = owner; }

			MemoryStream IStorage.Data { get { return this._stream; } }


			protected SimpleStorage(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			{
				var data = (byte[])info.GetValue(StringLookup.GetString(8531), typeof(byte[]));
				_stream = new MemoryStream(data);
			}

			[System.Security.SecurityCritical]
			void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			{
				// The owner writes its current state into the stream before the bytes are taken; a
				// fresh stream then replaces it, so the next serialization starts empty.
				this._owner.SerializeState();

				var data = this._stream.ToArray();

				_stream = new MemoryStream();
				info.AddValue(StringLookup.GetString(8531), data);
			}
		}

		[Serializable]
		class PseudoExceptionStorage : Exception, IStorage
		{
			[NonSerialized] SerializationData _data;
			[NonSerialized] SafeSerializer _owner;

			[Serializable]
			class SerializationData : System.Runtime.Serialization.ISafeSerializationData
			{
				public MemoryStream _stream;
				public SerializationData() { _stream = new MemoryStream(); }

				void System.Runtime.Serialization.ISafeSerializationData.CompleteDeserialization(object deserialized) { ((PseudoExceptionStorage)deserialized)._data = this; }
			}

			public PseudoExceptionStorage(SafeSerializer owner) : base("")
			{
				this._owner = owner;
				_data = new SerializationData();
				this.SerializeObjectState += OnSerializeObjectState;
			}

			void OnSerializeObjectState(object sender, System.Runtime.Serialization.SafeSerializationEventArgs e)
			{
				// Captures the owner's state into the current data, hands that object to the
				// serializer, and starts a fresh one for later writes.
				this._owner.SerializeState();
				e.AddSerializedState(this._data);
				_data = new SerializationData();
			}

			public void SetOwner(SafeSerializer owner) { this._owner = owner; }

			public MemoryStream Data { get { return this._data._stream; } }
		}

		[Serializable]
		class NullObject
		{
			public NullObject() { }
		}
		interface IStorage
		{
			void SetOwner(SafeSerializer owner);
			MemoryStream Data { get; }
		}
	}
}
