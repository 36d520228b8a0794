/*
 * Tests SSH client and server pieces by driving each step directly instead of over a live session:
 * bindings, a queued stream, Diffie-Hellman key exchange, packet ciphers and MACs, local file
 * listings and a transfer batch. Nested doubles subclass library types to reach protected steps or
 * to supply registries and transfer engines, recording what they are asked for. Several tests pair
 * a client-side object with its server-side counterpart so that bytes or keys from one side are
 * checked on the other. Serialize and AfterType convert between packet objects and raw bytes whose
 * first byte is the message type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Rebex.IO;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;
using Xunit;

public class SshClientTests
{
	/// <summary>
	/// Identification strings and KEXINIT payloads shared by both sides of the key exchange; the
	/// exchange hash covers them, so client and server must be given the same bytes in the same
	/// order.
	/// </summary>
	private static readonly byte[] ClientIdentity = Encoding.ASCII.GetBytes("SSH-2.0-client");
	private static readonly byte[] ServerIdentity = Encoding.ASCII.GetBytes("SSH-2.0-server");
	private static readonly byte[] ClientKexInit = { 20, 1, 2, 3 };
	private static readonly byte[] ServerKexInit = { 20, 4, 5, 6 };

	// The server transport refuses to send before it has read the client's identification line,
	// whose prefix is a hidden text, so this runs the steps of ProcessMessage that come before
	// the send: the server's secret, its exchange hash and its reply packet.
	private sealed class ServerFixedGroupExchange : DiffieHellmanKeyExchange
	{
		/// <summary>
		/// Only the group id is supplied; the three other constructor arguments are null because
		/// Answer never reaches the transport or registry.
		/// </summary>
		public ServerFixedGroupExchange(int groupId) : base(null, null, null, groupId) { }

		public KexDhReplyPacket Answer(BinaryBuffer init, byte[] hostKey)
		{
			byte[] clientValue, serverValue;
			// Reads the client's public value from the init packet, then produces the server's own
			// public value and the shared secret, which the test later reads through SharedSecret.
			ComputeSecret(new KexDhInitPacket(init), out clientValue, out serverValue);
			// Must run after ComputeSecret, because the hash covers both public values it
			// produced; the result is exposed as ExchangeHash.
			ComputeExchangeHash(hostKey, clientValue, serverValue);
			// The fixed signature bytes carry no meaning; the test checks them back through
			// GetSignatureBlob.
			return new KexDhReplyPacket(hostKey, serverValue, new byte[] { 1, 2, 3 });
		}
	}

	// Reaches the client's hash-input writer; the client's ProcessKeyExchange itself takes an
	// SshSession2, which the licence check refuses to build.
	private abstract class ClientHashInput : KeyExchange
	{
		/// <summary>
		/// The private constructor means the type is never instantiated; it exists only so Build
		/// can call the inherited static WriteLengthPrefixed.
		/// </summary>
		private ClientHashInput() : base(null) { }

		/// <summary>
		/// Writes each field as a length-prefixed string in argument order, so callers must pass
		/// the fields in the order the exchange hash expects them.
		/// </summary>
		public static byte[] Build(params byte[][] fields)
		{
			MemoryStream stream = new MemoryStream();
			foreach (byte[] field in fields)
				WriteLengthPrefixed(stream, field);
			return stream.ToArray();
		}
	}

	// The server's registry (SshServerHost.ServerAlgorithmProvider) is private to a host that needs
	// a running ServerHost, so this double offers group sizes and records the size asked for; it
	// answers "no such group", which ends the step before the transport would send the group.
	private sealed class GroupSizes : IAlgorithmRegistry
	{
		private readonly int[] sizes;
		/// <summary>
		/// Stays 0 when the exchange never asks for a group, which is how the out-of-range case is
		/// detected.
		/// </summary>
		public int Requested;
		public GroupSizes(params int[] sizes) { this.sizes = sizes; }
		public int[] GetGroupSizes() => sizes;
		public bool TryGetGroupParameters(int keySize, out DiffieHellmanParameters parameters)
		{
			// Records the size before refusing, so the size the server picked is known even though
			// the call then fails.
			Requested = keySize;
			parameters = default(DiffieHellmanParameters);
			return false;
		}
		/// <summary>
		/// The remaining members throw, so any unexpected use of the registry fails the test
		/// instead of passing silently.
		/// </summary>
		public string[] GetKeyExchangeAlgorithms() => throw new NotSupportedException();
		public HashComputer2 CreateKeyExchangeHash(string algorithm) => throw new NotSupportedException();
		public string[] GetHostKeyAlgorithms() => throw new NotSupportedException();
		public IKeyMaterial GetHostKey(string algorithm) => throw new NotSupportedException();
		public string[] GetEncryptionAlgorithms() => throw new NotSupportedException();
		public CipherDescriptor CreateCipher(string algorithm, bool encrypt) => throw new NotSupportedException();
		public string[] GetMacAlgorithms() => throw new NotSupportedException();
		public HashComputer2 CreateMac(string algorithm, out int keySize) => throw new NotSupportedException();
		public string[] GetCompressionAlgorithms() => throw new NotSupportedException();
		public IKeyAgreement CreateCompression(string algorithm) => throw new NotSupportedException();
	}

	private sealed class Item : NamedItem
	{
		public Item(string name) : base(name) { }
	}

	// A transfer batch needs an engine and requests, which the library only defines abstractly,
	// so these doubles upload from the local disk to a remote side that refuses to make
	// directories and records the files it is sent; every problem is skipped.
	private sealed class Request : RequestItem
	{
		/// <summary>
		/// A recursive, partial request for everything under path ("*"), using '/' as its separator
		/// with "/" as its root.
		/// </summary>
		public Request(string path) : base(new PathFilter(path, "*")) { BaseDirectory = path; IsPartial = true; IsRecursive = true; }
		protected override char[] SeparatorChars => new[] { '/' };
		protected override string RootPath => "/";
	}

	private sealed class Uploader : TransferEngineBase
	{
		public readonly List<string> Uploaded = new List<string>();
		public void Upload(params string[] paths)
		{
			TransferItemCollection batch = new TransferItemCollection();
			foreach (string path in paths)
				batch.Add(new Request(path));
			// Uploads the batch into "/" by copy, overwriting existing files and skipping links,
			// with no state object.
			StartBatch(TransferAction.Uploading, batch, "/", TransferMethod.Copy, Phase.Start, LinkProcessingMode.Skip, ExistingFileMode.Overwrite, null);
		}
		protected override bool CanResolveLinks => false;
		protected override char PrimarySeparator => '/';
		protected override char AlternateSeparator => '/';
		protected override char[] InvalidCharacters => new char[0];
		protected override string ConvertPath(string path) => path;
		protected override FileItem ResolveItem(string path, bool strict, FileItem original) => throw new NotSupportedException();
		/// <summary>
		/// Returning null means no item is found at the path, so the engine sees nothing to compare
		/// with or overwrite.
		/// </summary>
		protected override FileItem GetItem(string path, FileItem original) => null;
		protected override int CountEntries(PendingItem item, bool enqueue) => throw new NotSupportedException();
		/// <summary>
		/// Reporting a handler sends each problem to OnProblem below rather than failing the batch.
		/// </summary>
		protected override bool HasProblemHandler() => true;
		protected override Exception CreateException(string message) => new InvalidOperationException(message);
		protected override Exception CreateProblem(string message, Exception innerException, TransferProblemType problemType) => new Exception(message, innerException);
		/// <summary>
		/// Every directory creation fails, which makes the engine raise a problem for that
		/// directory.
		/// </summary>
		protected override void CreateRemoteDirectory(string path) => throw new TransferException("refused", null);
		/// <summary>
		/// Records the target path and reports the source length as the number of bytes sent.
		/// </summary>
		protected override long UploadFile(FileItem source, FileItem target, string sourcePath, string targetPath, bool overwrite) { Uploaded.Add(targetPath); return source.Length; }
		protected override long UploadFile(FileItem source, FileItem target, string sourcePath, string targetPath, long sourceOffset, long targetOffset) => throw new NotSupportedException();
		protected override long DownloadFile(FileItem source, FileItem target, string sourcePath, string targetPath, bool overwrite) => throw new NotSupportedException();
		protected override long DownloadFile(FileItem source, FileItem target, string sourcePath, string targetPath, long sourceOffset, long targetOffset) => throw new NotSupportedException();
		protected override void CreateLink(FileItem item, string path) => throw new NotSupportedException();
		protected override void ThrowIfCancelled() { }
		protected override Exception WrapException(Exception error) => null;
		/// <summary>
		/// Each problem is answered with Skip, so the batch continues with the next item.
		/// </summary>
		protected override void OnProblem(ProblemReport report, FileItem remoteItem, FileItem localItem) => report.Reaction = BatchProblemReactions.Skip;
		protected override object UserState => null;
		protected override bool ReportsStartEvents => false;
		protected override bool ReportsProgressCounters => false;
		protected override bool ReportsCompletionEvents => false;
		protected override void RaiseOperationStarted(object e) { }
		protected override void RaiseProgressChanged(object e) { }
		protected override void RaiseItemCompleted(object e) { }
	}

	/// <summary>
	/// Writes a packet object into a fresh buffer and returns its bytes, including the leading type
	/// byte.
	/// </summary>
	private static byte[] Serialize(ChannelPacket packet)
	{
		BinaryBuffer buffer = new BinaryBuffer();
		buffer.Accept(packet);
		return buffer.ToArray();
	}

	/// <summary>
	/// Checks the type byte and returns the buffer positioned just past it, which is where the
	/// packet readers expect to start.
	/// </summary>
	private static BinaryBuffer AfterType(byte[] packet, byte expectedType)
	{
		BinaryBuffer buffer = new BinaryBuffer(packet);
		Assert.Equal(expectedType, buffer.ReadByte());
		return buffer;
	}

	[Fact]
	public void Session_WithoutLicenceKey_IsRefused()
	{
		// Constructing a session without a licence key throws SshException.
		Assert.Throws<SshException>(() => new SshSession2());
	}

	[Fact]
	public void Bindings_FiltersReturnOnlyEntriesMatchingEveryCriterion()
	{
		Item a = new Item("a"), b = new Item("b");
		IPEndPoint a22 = new IPEndPoint(IPAddress.Parse("10.0.0.1"), 22);
		IPEndPoint b2222 = new IPEndPoint(IPAddress.Parse("10.0.0.1"), 2222);
		IPEndPoint a2222 = new IPEndPoint(IPAddress.Parse("10.0.0.2"), 2222);
		EndpointBindingCollection bindings = new EndpointBindingCollection();
		bindings.AddBinding(a22, a);
		bindings.AddBinding(b2222, b);
		bindings.AddBinding(a2222, a);

		// Each filter keeps insertion order: the port filter returns b2222 before a2222 because
		// that is the order they were added.
		Assert.Equal(new EndPoint[] { b2222 }, bindings.FilterByEndPoint(b2222).Select(e => e.EndPoint).ToArray());
		Assert.Equal(new EndPoint[] { b2222, a2222 }, bindings.FilterByPort(2222).Select(e => e.EndPoint).ToArray());
		Assert.Equal(new EndPoint[] { a22, b2222 }, bindings.FilterByAddress(IPAddress.Parse("10.0.0.1")).Select(e => e.EndPoint).ToArray());
		// a22 and a2222 were both bound to item a, so filtering by that item returns exactly those
		// two.
		Assert.Equal(new EndPoint[] { a22, a2222 }, bindings.FilterByChannel(a).Select(e => e.EndPoint).ToArray());
	}

	[Fact]
	public void QueuedStream_ClosedBySshSide_ReadsEndWithZero()
	{
		// Both constructor arguments are null; only the buffering between writer and reader is
		// exercised.
		QueuedStream stream = new QueuedStream(null, null);
		byte[] buffer = new byte[8];
		IAsyncResult read = stream.BeginRead(buffer, 0, buffer.Length, null, null);
		// A write while a read is pending completes that read: all 3 bytes fit in the 8-byte
		// buffer, so EndRead returns 3.
		Assert.Equal(3, ((ISshStream)stream).Write4(new byte[] { 1, 2, 3 }, 0, 3));
		Assert.Equal(3, stream.EndRead(read));

		read = stream.BeginRead(buffer, 0, buffer.Length, null, null);
		((ISshStream)stream).SendEof();
		// WaitOne(0) checks without waiting, so this asserts that SendEof itself completed the
		// pending read.
		Assert.True(read.AsyncWaitHandle.WaitOne(0));
		Assert.Equal(0, stream.EndRead(read));

		// A read issued after end of stream must return 0 at once; running it on a task with a
		// 5-second limit makes a blocking read fail the test instead of hanging it.
		Task<int> later = Task.Run(() => stream.Read(buffer, 0, buffer.Length));
		Assert.True(later.Wait(5000));
		Assert.Equal(0, later.Result);
	}

	[Fact]
	public void KeyExchange_FixedGroup_ClientAndServerReachSameHashAndKeys()
	{
		byte[] hostKey = Encoding.ASCII.GetBytes("host key blob");
		ServerFixedGroupExchange server = new ServerFixedGroupExchange(14);
		// SHA-256 with the shared identities and KEXINIT payloads; the client side below builds
		// its hash input from the same four values.
		server.Initialize(new HashComputer2(HashingAlgorithmId.SHA256), ClientIdentity, ServerIdentity, ClientKexInit, ServerKexInit);

		using (DiffieHellmanHelper client = new DiffieHellmanHelper())
		{
			// The client's steps of DiffieHellmanGroupExchangeKeyExchange for group 14.
			client.ImportDiffieHellman(DiffieHellmanHelper.GetDiffieHellmanParameters(14));
			// A public value whose first byte has its top bit set gets a leading zero byte, so it
			// is read as a positive multiple-precision integer.
			byte[] clientPublic = KeyExchange.PrependZeroIfHighBit(client.ExportPublicKeyData());
			byte[] init = new KeyExchangePayloadMessage(clientPublic).ToBytes(Encoding.ASCII);

			// Type 30 is the init message of the fixed-group exchange; AfterType checks it and
			// hands the rest of the body to the server.
			byte[] replyBytes = Serialize(server.Answer(AfterType(init, 30), hostKey));

			KeyExchangeReplyMessage reply = new KeyExchangeReplyMessage(replyBytes, 0, replyBytes.Length, Encoding.ASCII);
			Assert.Equal(hostKey, reply.GetHostKey());
			Assert.Equal(new byte[] { 1, 2, 3 }, reply.GetSignatureBlob());
			// In this reply the second field, read through GetSignature, holds the server's public
			// value, and the signature sits in GetSignatureBlob.
			byte[] serverPublic = reply.GetSignature();
			byte[] sharedSecret = KeyExchange.PrependZeroIfHighBit(client.DecryptRequired(serverPublic));
			// Both sides are reduced to minimal signed form first, because the client's copy may
			// carry a leading zero that the server's lacks.
			Assert.Equal(ByteArrayUtilities.ToMinimalSigned(server.SharedSecret), ByteArrayUtilities.ToMinimalSigned(sharedSecret));

			using (KeyStream clientStream = new KeyStream(HashingAlgorithmId.SHA256, sharedSecret))
			{
				byte[] input = ClientHashInput.Build(ClientIdentity, ServerIdentity, ClientKexInit, ServerKexInit, reply.GetHostKey(), clientPublic, serverPublic);
				// Builds the hash input from identities, KEXINIT payloads, host key and both
				// public values, in that order, and hashes it with the client's key stream.
				byte[] exchangeHash = clientStream.ComputeHash(input, null);
				// 32 bytes is the SHA-256 digest length.
				Assert.Equal(32, exchangeHash.Length);
				Assert.Equal(server.ExchangeHash, exchangeHash);

				// The server's KeyExchangeManager derives from the minimal shared secret; the
				// client from its own transform.
				KeyDerivation2 clientKeys = clientStream.CreateKeyDerivation(exchangeHash, exchangeHash);
				// The exchange hash serves as both arguments to KeyDerivation2, on the server side
				// here and on the client side above.
				KeyDerivation2 serverKeys = new KeyDerivation2(new KeyStream(HashingAlgorithmId.SHA256, ByteArrayUtilities.ToMinimalSigned(server.SharedSecret)), server.ExchangeHash, server.ExchangeHash);
				// Derives 40 bytes for each of the six key letters A to F and requires that both
				// sides agree on every one.
				foreach (char letter in "ABCDEF")
					Assert.Equal(serverKeys.DeriveKey(letter, 40), clientKeys.DeriveKey(letter, 40));
			}
		}
	}

	[Fact]
	public void KeyExchange_GroupExchangeMessages_ReadOnOtherSide()
	{
		// The server's group and reply go out through its transport, which refuses to send (see
		// ServerFixedGroupExchange), so the packets of those steps are handed across directly.
		DiffieHellmanParameters group = DiffieHellmanHelper.GetDiffieHellmanParameters(14);
		// Group 14's prime and generator are sent as a pair of integers under the KEXDH_REPLY
		// type, so the client reads the prime through GetHostKey and the generator through
		// GetSignature.
		byte[] groupBytes = Serialize(new BigIntegerPairPacket(group.P, group.G, SshPacketType.SSH_MSG_KEXDH_REPLY));
		DhReplyMessage readGroup = new DhReplyMessage(groupBytes, 0, groupBytes.Length, Encoding.ASCII);
		Assert.Equal(ByteArrayUtilities.ToMinimalSigned(group.P), readGroup.GetHostKey());
		Assert.Equal(ByteArrayUtilities.ToMinimalSigned(group.G), readGroup.GetSignature());

		// 0x80 has its top bit set, so the value becomes {0, 0x80, 0, 0, 7} before it is encoded.
		byte[] clientPublic = KeyExchange.PrependZeroIfHighBit(new byte[] { 0x80, 0, 0, 7 });
		byte[] init = new KeyExchangeGexRequestMessage(clientPublic).ToBytes(Encoding.ASCII);
		// Type 32 is the group-exchange init; the server-side packet returns the value without the
		// added zero, so the original four bytes come back.
		Assert.Equal(new byte[] { 0x80, 0, 0, 7 }, new KexDhGexInitPacket(AfterType(init, 32)).Payload);

		// 0x7F has its top bit clear, so that field is read back unchanged below.
		byte[] replyBytes = Serialize(new KexDhGexReplyPacket(new byte[] { 9, 9 }, new byte[] { 0x7F, 1 }, new byte[] { 5 }));
		KeyDerivation reply = new KeyDerivation(replyBytes, 0, replyBytes.Length, Encoding.ASCII);
		Assert.Equal(new byte[] { 9, 9 }, reply.GetHostKey());
		Assert.Equal(new byte[] { 0x7F, 1 }, reply.GetSignature());
		Assert.Equal(new byte[] { 5 }, reply.GetSignatureBlob());
	}

	[Theory]
	[InlineData(1024, 3072, 8192, 4096)] // the first size at or above the preferred one
	[InlineData(1024, 2048, 8192, 2048)]
	[InlineData(1024, 8192, 8192, 4096)] // none reaches it: the largest inside the range
	[InlineData(1500, 1536, 2000, 0)] // none inside the range: refused without a lookup
	[InlineData(0, 2048, 0, 2048)] // the client's one-size request form
	public void KeyExchange_ServerPicksGroupSizeFromClientRequest(int min, int preferred, int max, int expected)
	{
		// min 0 picks the client's one-size request form; any other min sends the three-number
		// minimum, preferred and maximum request.
		byte[] request = min == 0
			? new DhInitMessage(preferred).ToBytes(Encoding.ASCII)
			: new DhGexRequestMessage(min, preferred, max).ToBytes(Encoding.ASCII);
		// Registry sizes 1024, 2048 and 4096. For 1024/3072/8192, 4096 is the first at or above
		// 3072. For 1500/1536/2000, none falls inside the range, so TryGetGroupParameters is never
		// called and Requested stays 0.
		GroupSizes registry = new GroupSizes(1024, 2048, 4096);
		DiffieHellmanKeyExchange server = new DiffieHellmanKeyExchange(null, registry, null);
		// The message type is the first byte of the encoded request and is also the type AfterType
		// must find there.
		SshPacketType type = (SshPacketType)request[0];
		// ProcessMessage throws in every case: either no size fits, or the registry's lookup
		// returns false.
		Assert.Throws<ProtocolException>(() => server.ProcessMessage(type, AfterType(request, request[0])));
		Assert.Equal(expected, registry.Requested);
	}

	[Fact]
	public void PacketCipher_ClientPacketsDecryptOnServer_AndTamperingFailsMac()
	{
		// Both sides get the same 16-byte key, 16-byte IV and 32-byte MAC key, built from fixed
		// consecutive values.
		byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		byte[] iv = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
		byte[] macKey = Enumerable.Range(50, 32).Select(i => (byte)i).ToArray();

		// Client side, as SshSession2 installs its send cipher.
		CipherDescriptor encryptor = new CipherDescriptor("aes128-ctr", true);
		encryptor.SetKey(key);
		// Each side gets its own copy of the IV, so both start from the same bytes even if one
		// side changes the array it was handed.
		encryptor.SetIv((byte[])iv.Clone());
		MacDescriptor sendMac = new MacDescriptor("hmac-sha2-256", HashingAlgorithmId.SHA256, SshMacAlgorithm.SHA256, 32, 32, false);
		sendMac.Key = macKey;
		PacketCipher send = encryptor.CreateBoundedCryptoStream(new NullPacketCipher(), sendMac, null);

		// Server side, as KeyExchangeManager installs it from the registry's cipher and MAC.
		CipherDescriptor decryptor = new CipherDescriptor("aes128-ctr", false);
		decryptor.SetKey(key);
		decryptor.SetIv((byte[])iv.Clone());
		HashComputer2 receiveMac = new HashComputer2(HashingAlgorithmId.SHA256) { State = ChannelMode.Hmac };
		receiveMac.SetKey(macKey);
		// The receiving side uses the server's decryptor type with an HMAC-SHA256 computer, while
		// the sending side above uses the client's MAC descriptor, so the two implementations must
		// agree.
		PacketDecryptor receive = new PacketDecryptor(new PacketDecryptor(), receiveMac, decryptor.CreateTransform());

		byte[] wire = new byte[1024];
		foreach (string text in new[] { "first packet", "second, longer packet that spans several cipher blocks" })
		{
			byte[] payload = Encoding.ASCII.GetBytes(text);
			int length = send.EncryptPacket(payload, payload.Length, wire);
			// Payload starts at offset 5, after the 4-byte packet length and 1-byte padding
			// length, so this checks that the plaintext does not show through there.
			Assert.NotEqual(payload, wire.Skip(5).Take(payload.Length).ToArray());

			BinaryBuffer received = new BinaryBuffer(wire.Take(length).ToArray());
			// Decryption returns the whole packet length, MAC included, which must equal what the
			// encryptor wrote.
			int total = receive.DecryptPacket(received);
			Assert.Equal(length, total);
			// Returns the payload length only once the MAC matches; the text is then read from
			// offset 5 of the decrypted buffer.
			int payloadLength = receive.VerifyMac(received, total);
			Assert.Equal(text, Encoding.ASCII.GetString(received.GetBuffer(), 5, payloadLength));
		}
		// One sequence number per packet: after two packets the receive counter is 2.
		Assert.Equal(2u, receive.SequenceNumber);

		byte[] tampered = Encoding.ASCII.GetBytes("third packet");
		int tamperedLength = send.EncryptPacket(tampered, tampered.Length, wire);
		// With a 32-byte MAC at the end, flipping one bit 40 bytes from the end alters encrypted
		// data 8 bytes before the MAC.
		wire[tamperedLength - 40] ^= 1;
		BinaryBuffer bad = new BinaryBuffer(wire.Take(tamperedLength).ToArray());
		int badTotal = receive.DecryptPacket(bad);
		// Decryption of the damaged packet still returns a length; the failure shows only when the
		// MAC is checked.
		Assert.Throws<ProtocolException>(() => receive.VerifyMac(bad, badTotal));
	}

	[Fact]
	public void PacketCipher_Arcfour128_DropsFirst1536KeystreamBytes()
	{
		// RFC 4345: arcfour128 discards the first 1536 bytes of the RC4 keystream.
		byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		CipherDescriptor arcfour = new CipherDescriptor("arcfour128", true);
		arcfour.SetKey(key);
		byte[] sent = new byte[32];
		// Encrypting zeros yields the raw keystream, since the stream cipher XORs keystream into
		// the data.
		arcfour.CreateTransform().TransformBlock(sent, 0, sent.Length, sent, 0);

		SymmetricCryptoSettings rc4 = new SymmetricCryptoSettings(SymmetricKeyAlgorithmId.ArcFour);
		rc4.Padding = System.Security.Cryptography.PaddingMode.None;
		rc4.Mode = System.Security.Cryptography.CipherMode.ECB;
		rc4.BlockSize = 8;
		rc4.SetKey(key);
		byte[] keystream = new byte[1536 + 32];
		// Plain RC4 with the same key over 1536 + 32 zero bytes gives 1568 keystream bytes; the
		// last 32 must equal what arcfour128 produced.
		rc4.CreateEncryptor().TransformBlock(keystream, 0, keystream.Length, keystream, 0);
		Assert.Equal(keystream.Skip(1536).ToArray(), sent);
	}

	[Fact]
	public void PacketCipher_ServerPacketsDecryptOnClient()
	{
		byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		byte[] iv = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
		byte[] macKey = Enumerable.Range(50, 20).Select(i => (byte)i).ToArray();

		CipherDescriptor serverCipher = new CipherDescriptor("aes128-cbc", true);
		serverCipher.SetKey(key);
		serverCipher.SetIv((byte[])iv.Clone());
		HashComputer2 serverMac = new HashComputer2(HashingAlgorithmId.SHA1) { State = ChannelMode.Hmac };
		serverMac.SetKey(macKey);
		// The server's encryptor with HMAC-SHA1, checked against the client's reader, which is
		// configured from a 20-byte SHA-1 MAC descriptor.
		PacketEncryptor send = new PacketEncryptor(new PacketEncryptor(), serverMac, serverCipher.CreateTransform());

		CipherDescriptor clientCipher = new CipherDescriptor("aes128-cbc", false);
		clientCipher.SetKey(key);
		clientCipher.SetIv((byte[])iv.Clone());
		MacDescriptor clientMac = new MacDescriptor("hmac-sha1", HashingAlgorithmId.SHA1, SshMacAlgorithm.SHA1, 20, 20, false);
		clientMac.Key = macKey;
		PacketCipher receive = clientCipher.CreateCryptoStream(new NullPacketCipher(), clientMac, false);

		foreach (string text in new[] { "one", "two, a longer ignore message across blocks" })
		{
			IgnorePacket packet = new IgnorePacket(Encoding.ASCII.GetBytes(text));
			BinaryBuffer wire = new BinaryBuffer();
			int length = send.EncryptPacket(packet, wire, null);
			byte[] received = wire.ToArray();
			Assert.Equal(length, received.Length);

			// 16 matches the AES block size, the first piece the reader decrypts to learn the
			// packet length.
			Assert.Equal(16, receive.BeginPacket(received));
			// The length read from that first block must cover the whole received packet, equal to
			// what the encryptor reported.
			Assert.Equal(length, receive.ReadPacketLength(received));
			byte[] payload;
			int payloadLength = receive.DecryptPacket(received, out payload);
			// Constructing the message checks only that the decrypted payload parses as an ignore
			// message.
			new IgnoreMessage(payload, 0, payloadLength, Encoding.ASCII);
			Assert.Equal(Serialize(packet), payload.Take(payloadLength).ToArray());
		}
	}

	[Fact]
	public void LocalItems_ListFolderTree_WithSizesAndAttributes()
	{
		// A unique folder under the temp path, removed with everything in it in the finally block
		// whatever the outcome.
		string root = Path.Combine(Path.GetTempPath(), "ssh-client-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(root, "sub"));
		try
		{
			File.WriteAllBytes(Path.Combine(root, "a.bin"), new byte[10]);
			File.WriteAllBytes(Path.Combine(root, "b.bin"), new byte[2500]);
			File.WriteAllBytes(Path.Combine(root, "sub", "c.bin"), new byte[7]);

			// The path ends with a separator.
			LocalItem folder = new LocalItem(root + Path.DirectorySeparatorChar);
			Assert.True(folder.Exists);
			Assert.True(folder.IsDirectory);
			Assert.Equal(FileAttributes.Directory, folder.Attributes & FileAttributes.Directory);

			LocalItemCollection items = new LocalItemCollection();
			// Collects files and folders of the root and files one level down; deeper levels are
			// not walked.
			items.AddLocalItems(folder.GetFiles2());
			items.AddLocalItems(folder.GetDirectories2());
			foreach (LocalItem sub in folder.GetDirectories2())
				items.AddLocalItems(sub.GetFiles2());

			// Enumeration order is not relied on, so names are sorted ordinally before comparing.
			Assert.Equal(new[] { "a.bin", "b.bin", "c.bin", "sub" }, ((IEnumerable<LocalItem>)items).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray());
			string b = Path.Combine(root, "b.bin");
			// The collection is keyed by full path, so lookups use the combined path rather than
			// the bare name.
			Assert.True(items.Contains(b));
			Assert.Equal(2500, items[b].Length);
			Assert.True(items[b].IsFile);
			Assert.Equal(0, (int)(items[b].Attributes & FileAttributes.Directory));
			Assert.Equal(7, items[Path.Combine(root, "sub", "c.bin")].Length);
			Assert.True(items[Path.Combine(root, "sub")].IsDirectory);
			// Adding an item whose path is already in the collection throws ArgumentException.
			Assert.Throws<ArgumentException>(() => items.Add(new LocalItem(b)));

			Assert.False(new LocalItem(Path.Combine(root, "missing")).Exists);
			// Reading Length of an item that does not exist throws instead of returning 0.
			Assert.Throws<InvalidOperationException>(() => new LocalItem(Path.Combine(root, "missing")).Length);
		}
		finally
		{
			Directory.Delete(root, true);
		}
	}

	[Fact]
	public void TransferBatch_SkippedDirectory_LeavesFilesOfOtherRequests()
	{
		string root = Path.Combine(Path.GetTempPath(), "ssh-client-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(root, "a"));
		try
		{
			File.WriteAllBytes(Path.Combine(root, "a", "f.txt"), new byte[3]);
			File.WriteAllBytes(Path.Combine(root, "a.txt"), new byte[5]);

			// "a" cannot be made on the remote side, so it is skipped with its contents; the file
			// "a.txt" of the second request lies just before them and is outside "a".
			Uploader uploader = new Uploader();
			// The requests are "a" (a folder holding f.txt) and then "a.txt"; making "/a" fails,
			// the problem is skipped, and f.txt is never sent.
			uploader.Upload(Path.Combine(root, "a"), Path.Combine(root, "a.txt"));
			// Only the second request's file reaches UploadFile, under the target root "/".
			Assert.Equal(new[] { "/a.txt" }, uploader.Uploaded);
		}
		finally
		{
			Directory.Delete(root, true);
		}
	}
}
