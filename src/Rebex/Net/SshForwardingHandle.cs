using System.Collections.Generic;

namespace Rebex.Net
{
	/// <summary>
	/// The <see cref="T:Rebex.Net.SshForwardingHandle">SshForwardingHandle</see> provides information about
	/// an active <c>remote port forwarding</c> or about a listening <c>local port forwarding</c> point.
	/// </summary>
	internal class SshForwardingHandle
	{
		/// <summary>
		/// Incoming channel open requests waiting to be accepted; every access locks the queue
		/// itself.
		/// </summary>
		private Queue<ChannelOpenRequestMessage> m_queue;

		public string Address { get; internal set; }

		public int Port { get; internal set; }

		/// <summary>
		/// Gets or sets a user-defined data associated with this forwarding.
		/// </summary>
		/// <value>
		/// A user-defined data associated with this forwarding.
		/// </value>
		public object Tag { get; set; }

		internal SshForwardingHandle()
		{
			this.m_queue = new Queue<ChannelOpenRequestMessage>();
		}

		internal void EnqueueRequest(ChannelOpenRequestMessage request)
		{
			lock (this.m_queue)
			{
				this.m_queue.Enqueue(request);
			}
		}

		/// <summary>
		/// Returns null when nothing is queued instead of blocking.
		/// </summary>
		internal ChannelOpenRequestMessage DequeueRequest()
		{
			lock (this.m_queue)
			{
				if (this.m_queue.Count == 0)
				{
					return null;
				}
				return this.m_queue.Dequeue();
			}
		}
	}
}
