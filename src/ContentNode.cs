/*
 * Holds an element's complete encoded bytes, filled by the decoder and written back unchanged by
 * Accept. Because it derives from Asn1NodeBase, the decoder feeds it tag, length and content
 * octets. WriteTag starts a MemoryStream, and nested elements are routed through one ContentView
 * that forwards to the same stream. Close2 turns the stream into data.
 */
using System;
using System.IO;

using Rebex.Security.Cryptography.Asn1;

internal class ContentNode : Asn1NodeBase, IAsn1Node, IComparable<ContentNode>
{
	private byte[] data;

	private MemoryStream buffer;

	private ContentNode.ContentView view;

	public byte[] Data
	{
		get
		{
			// During decoding, this returns a copy of what has been collected so far.
			if (this.buffer != null)
			{
				return this.buffer.ToArray();
			}
			return this.data;
		}
	}

	public ContentNode(byte[] a)
	{
		if (a == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(8531));
		}
		this.data = a;
	}

	internal ContentNode()
	{
	}

	public ContentNode Clone()
	{
		ContentNode contentNode = new ContentNode();
		if (this.data != null)
		{
			contentNode.data = (byte[])this.data.Clone();
		}
		return contentNode;
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter a)
	{
		a.WriteEncodedBytes(this.data);
	}

	/// <summary>
	/// Orders bytewise, with a shorter prefix first and null lowest: {1,2} &lt; {1,2,0} and {1,3}
	/// &gt; {1,2,9}.
	/// </summary>
	int IComparable<ContentNode>.CompareTo(ContentNode a)
	{
		byte[] left = this.Data;
		byte[] right = a != null ? a.Data : null;
		if (left == null)
		{
			if (right != null)
			{
				return -1;
			}
			return 0;
		}
		if (right == null)
		{
			return 1;
		}
		int length = Math.Min(left.Length, right.Length);
		for (int i = 0; i < length; i++)
		{
			int num = left[i].CompareTo(right[i]);
			if (num != 0)
			{
				return num;
			}
		}
		return left.Length.CompareTo(right.Length);
	}

	public void WriteTag(Asn1Type a, bool b, int i)
	{
		this.buffer = new MemoryStream();
	}

	public IAsn1Node AddChild(Asn1Type a, bool b, int i)
	{
		if (this.view == null)
		{
			this.view = new ContentNode.ContentView(this);
		}
		return this.view;
	}

	public void WriteContent(byte[] a, int b, int i)
	{
		this.buffer.Write(a, b, i);
	}

	public virtual void Close2()
	{
		// Requires WriteTag to have created the buffer; drops the view so the next decode makes a
		// new one.
		this.data = this.buffer.ToArray();
		this.buffer.Close();
		this.buffer = null;
		this.view = null;
	}

	private class ContentView : Asn1NodeBase, IAsn1Node
	{
		private readonly ContentNode owner;

		public void WriteTag(Asn1Type a, bool b, int i)
		{
		}

		public ContentView(ContentNode a)
		{
			this.owner = a;
		}

		/// <summary>
		/// Returns itself for any nested element, so every depth forwards to the owner and only the
		/// owner's Close2 produces the data.
		/// </summary>
		public IAsn1Node AddChild(Asn1Type a, bool b, int i)
		{
			return this;
		}

		public void WriteContent(byte[] a, int b, int i)
		{
			this.owner.WriteContent(a, b, i);
		}

		public void Close2()
		{
		}

		void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter a)
		{
		}
	}
}
