/*
 * Defines the base for record fragments, which pairs a content type with a serialized Length and
 * WriteTo, and the Alert fragment, which carries a level byte and a description byte.
 */
using System;

namespace Rebex.Net
{
	[Serializable]
	internal abstract class Fragment
	{
		private TlsContentType _contentType;

		public abstract int Length { get; }

		public abstract void WriteTo(byte[] buffer, int offset);

		public TlsContentType ContentType
		{
			get { return _contentType; }
		}

		/// <summary>
		/// Allocates exactly Length bytes and lets the subclass fill them from offset 0.
		/// </summary>
		public byte[] ToBytes()
		{
			byte[] data = new byte[Length];
			WriteTo(data, 0);
			return data;
		}

		public Fragment(TlsContentType contentType)
		{
			_contentType = contentType;
		}
	}

	[Serializable]
	internal class Alert : Fragment
	{
		private byte _level;
		private byte _description;

		public byte Level
		{
			get { return _level; }
		}

		public byte Description
		{
			get { return _description; }
		}

		public bool IsFatal
		{
			get
			{
				// Any level other than 1 is fatal; at level 1, only the listed descriptions are
				// not fatal.
				if (_level != 1)
					return true;

				switch (_description)
				{
					case 0:
					case 42:
					case 43:
					case 44:
					case 45:
					case 46:
					case 51:
					case 90:
					case 100:
						return false;
					default:
						return true;
				}
			}
		}

		public bool IsCloseNotify
		{
			// Checks only the description, whatever the level.
			get { return _description == 0; }
		}

		public override int Length
		{
			get { return 2; }
		}

		public override void WriteTo(byte[] buffer, int offset)
		{
			buffer[offset] = _level;
			buffer[offset + 1] = _description;
		}

		public Alert(RecordFlag level, AlertCode description)
			: base(TlsContentType.Alert)
		{
			_level = (byte)level;
			_description = (byte)description;
		}

		public Alert(byte level, byte description)
			: base(TlsContentType.Alert)
		{
			_level = level;
			_description = description;
		}
	}
}
