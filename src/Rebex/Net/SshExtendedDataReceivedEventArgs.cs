using System;

namespace Rebex.Net
{
	/// <summary>
	/// Extended data (e.g. stderr) received on a channel. The bytes are copied because the event is
	/// raised later on a worker thread while the receive buffer is reused. An empty event with
	/// type 0 marks the end of the stream.
	/// </summary>
	internal class SshExtendedDataReceivedEventArgs : EventArgs
	{
		private readonly int _dataType;

		private readonly byte[] _data;

		internal SshExtendedDataReceivedEventArgs(int dataType, byte[] buffer, int offset, int count)
		{
			this._dataType = dataType;
			this._data = new byte[count];
			Buffer.BlockCopy(buffer, offset, this._data, 0, count);
		}

		public int DataType => this._dataType;

		public byte[] Data => this._data;
	}
}
