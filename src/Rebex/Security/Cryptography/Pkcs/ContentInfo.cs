using System;
using System.ComponentModel;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A <b>ContentInfo</b> type - inner type in most PKCS standards - holding transferable arbitrary data.
	/// </summary>
	internal class ContentInfo
	{
		/// <summary>
		/// Type of the <b>Content</b> property.
		/// </summary>
		private readonly ObjectIdentifier _contentType;

		/// <summary>
		/// Arbitrary data held in the content info.
		/// </summary>
		private readonly OctetStringNode _content;

		/// <summary>
		/// Internal backing array for the <see cref="Content" /> property.
		/// </summary>
		private byte[] _array;

		/// <summary>
		/// Initializes a new instance of the <see cref="ContentInfo"/> class.
		/// </summary>
		/// <param name="content">The content to store.</param>
		/// <exception cref="ArgumentNullException">The <b>content</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
		public ContentInfo(byte[] content) :
			this(new ObjectIdentifier(StringLookup.GetString(69375)), content)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ContentInfo"/> class.
		/// </summary>
		/// <param name="contentType">The type of the content stored in the <b>content</b> parameter.</param>
		/// <param name="content">The content to store.</param>
		/// <exception cref="ArgumentNullException">
		/// <para>The <b>contentType</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</para>
		/// <para>-or-</para>
		/// <para>The <b>content</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</para>
		/// </exception>
		public ContentInfo(ObjectIdentifier contentType, byte[] content)
		{
			// Both public constructors reject null arguments up front, so ContentType and content
			// are never null afterwards.
			if (contentType == null)
				throw new ArgumentNullException(StringLookup.GetString(69354));
			if (content == null)
				throw new ArgumentNullException(StringLookup.GetString(40318));

			_contentType = contentType;
			_content = new OctetStringNode(content);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ContentInfo"/> class.
		/// </summary>
		/// <param name="contentType">The type of the content stored in the <b>content</b> parameter.</param>
		/// <param name="content">The content to store.</param>
		/// <exception cref="ArgumentNullException">
		/// <para>The <b>contentType</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</para>
		/// <para>-or-</para>
		/// <para>The <b>content</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</para>
		/// </exception>
		internal ContentInfo(ObjectIdentifier contentType, OctetStringNode content)
		{
			if (contentType == null)
				throw new ArgumentNullException(StringLookup.GetString(69354));
			if (content == null)
				throw new ArgumentNullException(StringLookup.GetString(40318));

			_contentType = contentType;
			_content = content;
		}

		/// <summary>
		/// For internals only.
		/// </summary>
		internal ContentInfo(BufferedStream content)
		{
			// Content from the stream receives the default content type, the same one used by the
			// byte-array constructor.
			_contentType = new ObjectIdentifier(StringLookup.GetString(69375));
			_content = new OctetStringNode(content);
		}

		/// <summary>
		/// For internals only.
		/// </summary>
		internal ContentInfo()
		{
			_contentType = new ObjectIdentifier(StringLookup.GetString(69375));
			// An empty content array keeps the content node non-null, so readers receive zero
			// bytes rather than a null reference.
			_content = new OctetStringNode(new byte[0]);
		}

		/// <summary>
		/// Gets the type of content stored in this ContentInfo object.
		/// </summary>
		public ObjectIdentifier ContentType
		{
			get { return _contentType; }
		}

		/// <summary>
		/// Gets the content of this <see cref="ContentInfo" />. The resulting array will be shared, so its modification may result in unspecified behavior.
		/// </summary>
		/// <returns>
		/// A Byte array representing the content of this <see cref="ContentInfo" /> object.
		/// </returns>
		[Obsolete("This property has been deprecated. Please use ToArray() method instead.", false)]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public byte[] Content
		{
			get
			{
				// The array is made once and cached; callers that change it change the cached copy
				// that later reads return.
				if (_array == null)
				{
					_array = _content.GetBytes();
				}

				return _array;
			}
		}

		/// <summary>
		/// Returns a newly allocated array holding the contents of the current instance.
		/// </summary>
		public byte[] GetBytes()
		{
			// Reads from the node on each call rather than using the cached array, so callers
			// receive their own array.
			return _content.GetBytes();
		}

		/// <summary>
		/// Writes the content stream of the current instance to specified stream.
		/// </summary>
		/// <param name="stream">Target stream for the contents.</param>
		public void CopyContentTo(System.IO.Stream stream)
		{
			_content.WriteTo(stream);
		}

		/// <summary>
		/// For internals only: Returns an indexed view of the data.
		/// </summary>
		/// <returns></returns>
		internal IIndexedList<byte> GetContentReader()
		{
			// Each internal accessor below clears the cached array, because the returned object
			// can be used to change the content, and a cached copy would then be out of date.
			_array = null;
			return _content.GetByteSource();
		}

		/// <summary>
		/// For internals only: Returns the data.
		/// </summary>
		/// <returns></returns>
		internal OctetStringNode GetContentObject()
		{
			_array = null;
			return _content;
		}

		/// <summary>
		/// For internals only: Streams the data directly to the callback.
		/// </summary>
		internal void ReadChunks(Action<byte[], int> callback)
		{
			_array = null;
			_content.ForEachChunk(callback);
		}

		/// <summary>
		/// For internals only: Creates a <see cref="System.IO.Stream"/> accessing the data.
		/// </summary>
		/// <returns></returns>
		internal System.IO.Stream OpenContentStream()
		{
			_array = null;
			return _content.OpenStream();
		}
	}
}
