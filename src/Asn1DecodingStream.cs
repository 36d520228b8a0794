/*
 * Decodes BER/DER-style ASN.1 bytes that arrive through Write in chunks of any size, and delivers
 * the result through IAsn1Node callbacks instead of returning a value. A state machine reads tag,
 * length and content octets one at a time. A stack of SavedState entries keeps each enclosing
 * element's child counter, content bounds and node while a nested element is parsed. For each
 * header, the parent node's AddChild supplies the child node, which then gets WriteTag, then
 * WriteContent for primitive content, then Close2 when its content ends. ReleaseResources holds
 * the end-of-input checks.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

internal class Asn1DecodingStream : StreamBase
{
	/// <summary>
	/// Holds one SavedState per open element; popping when it is empty means an end marker with no
	/// matching element.
	/// </summary>
	private readonly Stack stack = new Stack();

	private Asn1DecodingStream.ParseState state;

	/// <summary>
	/// Counts the octets consumed across all Write calls; contentStart and contentEnd are absolute
	/// offsets in this count.
	/// </summary>
	private int position;

	private int lengthValue;

	/// <summary>
	/// Index of the last universal-class child seen at this level: -1 before the first, reset for
	/// each new element and restored on pop.
	/// </summary>
	private int childIndex = -1;

	private int lengthBytesLeft;

	private int contentStart;

	/// <summary>
	/// Absolute offset where the current element's content ends, or -1 for indefinite length and at
	/// the root.
	/// </summary>
	private int contentEnd = -1;

	private bool constructed;

	private IAsn1Node currentNode;

	/// <summary>
	/// Set once the outermost element has been closed; any later header octet is then trailing
	/// data.
	/// </summary>
	private bool finished;

	private bool ignoreTrailingData;

	public bool IgnoreTrailingData
	{
		get
		{
			return this.ignoreTrailingData;
		}
		set
		{
			this.ignoreTrailingData = value;
		}
	}

	public Asn1DecodingStream(IAsn1Node node)
	{
		if (node == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(91833));
		}
		// The root wrapper hands node to the first top-level element through its AddChild.
		this.currentNode = new TaggedNode(node, 0);
	}

	public static void Decode(IAsn1Node node, byte[] data)
	{
		Asn1DecodingStream.Decode(node, data, 0, data.Length);
	}

	public static void Decode(IAsn1Node node, byte[] data, int offset, int count)
	{
		Asn1DecodingStream decodingStream = new Asn1DecodingStream(node);
		// The parse is not complete until the stream is closed, because truncated input is only
		// detected in ReleaseResources.
		decodingStream.Write(data, offset, count);
		decodingStream.CloseStream();
	}

	public static bool IsNonNegative(byte[] data, int offset, int length)
	{
		// The sign bit of the first byte at the offset decides the sign.
		if (length > 0 && (data[offset] & 128) != 0)
		{
			return false;
		}
		return true;
	}

	public override void Flush()
	{
	}

	protected override void ReleaseResources()
	{
		// Content that ended exactly at the last written octet is popped here, because Write only
		// pops on a later octet; a zero-length element is one case, and nested elements closing
		// together are another. A header still half read (Length or LongLength state) means
		// truncated input.
		while (this.position == this.contentEnd)
		{
			if (this.state != Asn1DecodingStream.ParseState.Start && this.state != Asn1DecodingStream.ParseState.Content)
			{
				throw new CryptographicException(StringLookup.GetString(91828));
			}
			this.PopState();
		}
		// This is an indefinite-length element that received only the first of its two zero
		// octets.
		if (this.constructed && this.state == Asn1DecodingStream.ParseState.EndOfContents)
		{
			throw new CryptographicException(StringLookup.GetString(91828));
		}
		// Reaching here without finished means the outermost element never ended, for example
		// because its length asks for more octets than were written.
		if (!this.finished)
		{
			throw new CryptographicException(StringLookup.GetString(91990));
		}
	}

	/// <summary>
	/// Checks a parsed tag against the type the receiving node expects. Any and Choice accept
	/// everything. A string type matches an expected AnyString, and UtcTime or GeneralizedTime
	/// matches AnyTime; otherwise the types must be equal. Primitive-only types may not be
	/// constructed, Sequence and Set must be, and any type not listed, Unknown included, is
	/// rejected. Example: expected AnyTime with UtcTime passes; expected Integer with a primitive
	/// OctetString fails on the final comparison.
	/// </summary>
	internal static void ValidateTagType(Asn1Type expected, Asn1Type actual, bool constructed)
	{
		if (expected == Asn1Type.Any || expected == Asn1Type.Choice)
		{
			return;
		}
		Asn1Type asn1Type = actual;
		switch (asn1Type)
		{
			case Asn1Type.AnyString:
			case Asn1Type.BitString:
			case Asn1Type.OctetString:
			case Asn1Type.Utf8String:
			case Asn1Type.PrintableString:
			case Asn1Type.T61String:
			case Asn1Type.IA5String:
			case Asn1Type.GraphicString:
			case Asn1Type.VisibleString:
			case Asn1Type.GeneralString:
			case Asn1Type.UniversalString:
			case Asn1Type.BmpString:
			{
				if (expected == Asn1Type.AnyString)
				{
					actual = expected;
				}
				break;
			}
			case Asn1Type.AnyTime:
			case Asn1Type.UtcTime:
			case Asn1Type.GeneralizedTime:
			{
				if (expected == Asn1Type.AnyTime)
				{
					actual = expected;
				}
				break;
			}
			case Asn1Type.Boolean:
			case Asn1Type.Integer:
			case Asn1Type.Null:
			case Asn1Type.Oid:
			case Asn1Type.Enumerated:
			{
				if (constructed)
				{
					throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(91930), new object[] { asn1Type.ToString().ToUpperInvariant() }));
				}
				break;
			}
			case Asn1Type.Sequence:
			case Asn1Type.Set:
			{
				if (!constructed)
				{
					throw new CryptographicException(StringLookup.GetString(91965));
				}
				break;
			}
			case Asn1Type.Tagged:
			{
				break;
			}
			default:
			{
				throw new CryptographicException(StringLookup.GetString(92030));
			}
		}
		if (actual != expected)
		{
			throw new CryptographicException(StringLookup.GetString(92118));
		}
	}

	/// <summary>
	/// Maps the low five bits of a tag octet, or -1 for a non-universal tag, to Asn1Type. Listed
	/// values are returned as they are, other defined values are converted, and anything undefined
	/// becomes Unknown, which ValidateTagType rejects.
	/// </summary>
	private static Asn1Type ToAsn1Type(int typeCode)
	{
		Asn1Type asn1Type = (Asn1Type)typeCode;
		switch (asn1Type)
		{
			case Asn1Type.AnyString:
			case Asn1Type.AnyTime:
			case Asn1Type.Unknown:
			case Asn1Type.Tagged:
			case Asn1Type.Boolean:
			case Asn1Type.Integer:
			case Asn1Type.BitString:
			case Asn1Type.OctetString:
			case Asn1Type.Null:
			case Asn1Type.Oid:
			case Asn1Type.Enumerated:
			case Asn1Type.Utf8String:
			case Asn1Type.Sequence:
			case Asn1Type.Set:
			case Asn1Type.PrintableString:
			case Asn1Type.T61String:
			case Asn1Type.IA5String:
			case Asn1Type.UtcTime:
			case Asn1Type.GeneralizedTime:
			case Asn1Type.GraphicString:
			case Asn1Type.VisibleString:
			case Asn1Type.GeneralString:
			case Asn1Type.UniversalString:
			case Asn1Type.BmpString:
			{
				return asn1Type;
			}
		}
		if (!Enum.IsDefined(typeof(Asn1Type), typeCode))
		{
			return Asn1Type.Unknown;
		}
		return (Asn1Type)Enum.ToObject(typeof(Asn1Type), typeCode);
	}

	private void PushState()
	{
		// Only the per-element context is saved; lengthValue and lengthBytesLeft belong to a
		// header, which is always complete when a nested element starts.
		SavedState savedState = new SavedState(this.childIndex, this.contentStart, this.contentEnd, this.constructed, this.currentNode);
		this.stack.Push(savedState);
	}

	private void PopState()
	{
		if (this.stack.Count == 0)
		{
			throw new CryptographicException(StringLookup.GetString(92147));
		}
		SavedState pop = (SavedState)this.stack.Pop();
		// The finished child is closed before the parent's context is restored, so Close2 runs on
		// the node that just received its content.
		this.currentNode.Close2();
		this.childIndex = pop.ChildIndex;
		this.contentStart = pop.ContentStart;
		this.contentEnd = pop.ContentEnd;
		this.constructed = pop.IsConstructed;
		this.currentNode = pop.Node;
		// Emptying the stack after at least a tag and length octet marks the top-level element as
		// done.
		if (this.position > 1 && this.stack.Count == 0)
		{
			this.finished = true;
		}
	}

	public override long Length
	{
		get
		{
			throw new NotSupportedException();
		}
	}

	public override long Position
	{
		get
		{
			return (long)this.position;
		}
		set
		{
			throw new NotSupportedException();
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		throw new NotSupportedException();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long v)
	{
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(20084));
		}
		if (offset < 0 || offset > buffer.Length)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(7007));
		}
		if (offset + count > buffer.Length || count < 0)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(35954));
		}
		// Once the top-level element is complete, further data is an error unless
		// IgnoreTrailingData is set, in which case it is dropped.
		if (this.finished)
		{
			if (!this.IgnoreTrailingData)
			{
				throw new CryptographicException(StringLookup.GetString(92059));
			}
			return;
		}
		// Each pass either hands a run of primitive content to the node in one WriteContent call
		// or consumes a single header or end-of-contents octet.
		while (count > 0)
		{
			if (this.state == Asn1DecodingStream.ParseState.Content)
			{
				if (this.constructed)
				{
					// A constructed element's content is a series of child elements, so parsing
					// returns to reading headers.
					this.state = Asn1DecodingStream.ParseState.Start;
				}
				else
				{
					int chunkLength = 0;
					// Primitive content has a definite length here, since indefinite length is
					// rejected for primitives, and the chunk stops at the element end. Example:
					// with contentEnd 10, position 4 and count 20, 6 octets are taken and 14 are
					// left for the following headers.
					if (this.contentEnd >= 0)
					{
						chunkLength = Math.Min(count, this.contentEnd - this.position);
					}
					else
					{
						chunkLength = count;
					}
					count -= chunkLength;
					this.position += chunkLength;
					bool reachedEnd = this.position == this.contentEnd;
					this.currentNode.WriteContent(buffer, offset, chunkLength);
					offset += chunkLength;
					if (!reachedEnd)
					{
						continue;
					}
					this.state = Asn1DecodingStream.ParseState.Start;
					// Several elements can end on the same octet, for example an INTEGER that is
					// the last child of a SEQUENCE, so every level ending here is closed.
					while (this.position == this.contentEnd)
					{
						this.PopState();
					}
					continue;
				}
			}
			// A definite-length element that is exhausted is closed before the next octet is read;
			// ending inside a header, with Length or LongLength pending, is an error.
			while (this.position == this.contentEnd)
			{
				if (this.state != Asn1DecodingStream.ParseState.Start)
				{
					throw new CryptographicException(StringLookup.GetString(92039));
				}
				this.PopState();
			}
			int octet = buffer[offset];
			this.position++;
			offset++;
			count--;
			switch (this.state)
			{
				case Asn1DecodingStream.ParseState.Start:
				{
					// A zero octet where a tag is due inside indefinite-length content is the
					// first of the two end-of-contents octets.
					if (octet == 0 && this.contentEnd < 0)
					{
						this.state = Asn1DecodingStream.ParseState.EndOfContents;
					}
					else
					{
						bool isConstructed = (octet & 32) != 0;
						int typeCode;
						int tag;
						// Bit 128 set gives the tag 65536 plus the low five bits, so [1] becomes
						// 65537, and no universal type code is passed. Other octets take the next
						// sibling index as their tag, so the third such child gets 2.
						if ((octet & 128) != 0)
						{
							tag = 65536 + (octet & 31);
							typeCode = -1;
						}
						else
						{
							this.childIndex++;
							tag = this.childIndex;
							typeCode = octet & 31;
						}
						// Trailing data can begin in the same buffer that completed the top-level
						// element.
						if (this.finished)
						{
							if (this.IgnoreTrailingData)
							{
								return;
							}
							throw new CryptographicException(StringLookup.GetString(92059));
						}
						this.PushState();
						this.constructed = isConstructed;
						Asn1Type asn1Type = Asn1DecodingStream.ToAsn1Type(typeCode);
						// The parent decides which node receives the child; a null answer sends
						// the whole subtree to NullNode, which discards it.
						this.currentNode = this.currentNode.AddChild(asn1Type, isConstructed, tag);
						if (this.currentNode == null)
						{
							this.currentNode = NullNode.Instance;
						}
						this.currentNode.WriteTag(asn1Type, isConstructed, tag);
						this.state = Asn1DecodingStream.ParseState.Length;
						// Children of the new element count from 0; the parent's counter comes
						// back from the stack on pop.
						this.childIndex = -1;
					}
					break;
				}
				case Asn1DecodingStream.ParseState.Length:
				{
					// Short form: octet 0x05 gives contentEnd = position + 5.
					if (octet < 128)
					{
						this.lengthBytesLeft = 0;
						this.state = Asn1DecodingStream.ParseState.Content;
						this.contentStart = this.position;
						this.contentEnd = this.position + octet;
					}
					else if (octet == 128)
					{
						// Octet 128 is the indefinite form, ended by two zero octets; contentEnd
						// -1 means there is no end offset. It is allowed only for constructed
						// elements.
						this.lengthBytesLeft = 0;
						this.state = Asn1DecodingStream.ParseState.Content;
						this.contentStart = this.position;
						this.contentEnd = -1;
						if (!this.constructed)
						{
							throw new CryptographicException(StringLookup.GetString(92074));
						}
					}
					else
					{
						// Long form: the low seven bits count the length octets that follow, at
						// most four.
						this.lengthBytesLeft = octet & 127;
						if (this.lengthBytesLeft > 4)
						{
							throw new CryptographicException(StringLookup.GetString(90232));
						}
						this.lengthValue = 0;
						this.state = Asn1DecodingStream.ParseState.LongLength;
					}
					break;
				}
				case Asn1DecodingStream.ParseState.LongLength:
				{
					// Accumulates big-endian: 0x82 0x01 0x00 yields 256. A fourth octet can push
					// the value into the int sign bit, and a negative result is rejected.
					this.lengthValue = (this.lengthValue << 8) + octet;
					if (this.lengthValue < 0)
					{
						throw new CryptographicException(StringLookup.GetString(90232));
					}
					this.lengthBytesLeft--;
					if (this.lengthBytesLeft == 0)
					{
						this.state = Asn1DecodingStream.ParseState.Content;
						this.contentStart = this.position;
						this.contentEnd = this.contentStart + this.lengthValue;
					}
					break;
				}
				case Asn1DecodingStream.ParseState.EndOfContents:
				{
					if (octet != 0)
					{
						throw new CryptographicException(StringLookup.GetString(90140));
					}
					// The second zero octet closes the indefinite-length element.
					this.PopState();
					this.state = Asn1DecodingStream.ParseState.Start;
					break;
				}
				default:
				{
					throw new CryptographicException(StringLookup.GetString(90169));
				}
			}
			// Nodes deriving from Asn1NodeBase also receive each octet consumed here, so they
			// collect the element's whole encoding. If the element has definite, non-empty
			// content, constructed is cleared so that content is copied as raw bytes instead of
			// being parsed into children.
			if (this.currentNode is Asn1NodeBase)
			{
				this.currentNode.WriteContent(buffer, offset - 1, 1);
				if (this.state != Asn1DecodingStream.ParseState.Content)
				{
					continue;
				}
				if (this.contentEnd <= this.contentStart)
				{
					continue;
				}
				this.constructed = false;
			}
		}
	}

	public override bool CanRead
	{
		get
		{
			return false;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Parse context of an enclosing element, restored by PopState.
	/// </summary>
	private class SavedState
	{
		public readonly int ChildIndex;

		public readonly int ContentStart;

		public readonly int ContentEnd;

		public readonly bool IsConstructed;

		public readonly IAsn1Node Node;

		public SavedState(int childIndex, int contentStart, int contentEnd, bool isConstructed, IAsn1Node node)
		{
			this.ChildIndex = childIndex;
			this.ContentStart = contentStart;
			this.ContentEnd = contentEnd;
			this.IsConstructed = isConstructed;
			this.Node = node;
		}
	}

	/// <summary>
	/// Start expects a tag octet or an end-of-contents octet; Content covers both primitive data
	/// and a constructed element's children.
	/// </summary>
	private enum ParseState
	{
		Start,
		Length,
		LongLength,
		Content,
		EndOfContents
	}
}
