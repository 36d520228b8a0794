using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Xunit;
using HashingAlgorithmId = Rebex.Security.Cryptography.HashingAlgorithmId;
using ExtensionType = Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType;

public class Tls13Tests
{
	private static string Hex(Segment<byte> data)
	{
		return BitConverter.ToString(data.ToArray()).Replace("-", "").ToLowerInvariant();
	}

	private static byte[] Bytes(string hex)
	{
		return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
	}

	// RFC 8448 section 3, "Simple 1-RTT Handshake" (TLS_AES_128_GCM_SHA256).
	private const string EarlySecret = "33ad0a1c607ec03b09e6cd9893680ce210adf300aa1f2660e1b22e10f170f92a";
	private const string DerivedSecret = "6f2615a108c702c5678f54fc9dbab69716c076189c48250cebeac3576c3611ba";
	private const string SharedSecret = "8bd4054fb55b9d63fdfbacf9f04b9f0d35e6d63f537563efd46272900f89492d";
	private const string HandshakeSecret = "1dc826e93606aa6fdc0aadc12f741b01046aa6b99f691ed221a9f0ca043fbeac";
	private const string HelloHash = "860c06edc07858ee8e78f0e7428c58edd6b43f2ca3e6e95f02ed063cf0e1cad8";
	private const string ClientHsTraffic = "b3eddb126e067f35a780b3abf45e2d8f3b1a950738f52e9600746a0e27a55a21";
	private const string ServerHsTraffic = "b67b7d690cc16c4e75e54213cb2d37b4e9c912bcded9105d42befd59d391ad38";
	private const string ServerHsKey = "3fce516009c21727d0f2e4e86ee403bc";
	private const string ServerHsIv = "5d313eb2671276ee13000b30";

	private static ProtocolLabel Label(string label)
	{
		return new ProtocolLabel(Tls13Constants.LabelPrefix + label);
	}

	[Fact]
	public void KeySchedule_ReproducesRfc8448Simple1RttSecrets()
	{
		// The program's ProtocolLabel values (Tls13Constants.Derived, ...) are hidden texts, so the
		// label-bound steps run through the same RecordProtector with labels built from the literal
		// Tls13Constants texts; the label-free extract of the early secret runs through
		// KeyDerivationEngine as the handshake builds it.
		var protector = new RecordProtector();
		var hashes = new HashServiceFactory();
		var engine = new KeyDerivationEngine(protector, new NamedGroupFactory(), hashes, new AeadCipherSuiteProvider());
		using (HandshakeWriter transcript = hashes.CreateWriter(SignatureScheme.Aes128GcmSha256))
		using (HashComputer2 hash = hashes.CreateHashComputer(HashingAlgorithmId.SHA256))
		{
			CipherState initial = engine.CreateInitialState(EntryState.Client, new InputKeyMaterial(Segment<byte>.Empty), transcript);
			Secret early = initial.Resource.KeyState;
			Assert.Equal(EarlySecret, Hex(early.Bytes));

			// Derive-Secret(early, "derived", "") takes the transcript hash of no messages.
			Secret derived = protector.DeriveSecret(new EncryptionContext(early, Label(Tls13Constants.DerivedLabel), transcript.TranscriptHash, hash));
			Assert.Equal(DerivedSecret, Hex(derived.Bytes));

			var length = new NonNegativeCount(32);
			Secret handshake = protector.Extract(new DecryptionContext(new PreBaseSecret(derived, length), new InputKeyMaterial((Segment<byte>)Bytes(SharedSecret)), length, hash));
			Assert.Equal(HandshakeSecret, Hex(handshake.Bytes));

			var helloHash = new TranscriptHash((Segment<byte>)Bytes(HelloHash), HashingAlgorithmId.SHA256);
			Assert.Equal(ClientHsTraffic, Hex(protector.DeriveSecret(new EncryptionContext(handshake, Label(Tls13Constants.ClientHandshakeTrafficLabel), helloHash, hash)).Bytes));
			Secret serverTraffic = protector.DeriveSecret(new EncryptionContext(handshake, Label(Tls13Constants.ServerHandshakeTrafficLabel), helloHash, hash));
			Assert.Equal(ServerHsTraffic, Hex(serverTraffic.Bytes));

			var empty = new ValidatedBytes(Segment<byte>.Empty);
			Assert.Equal(ServerHsKey, Hex(protector.ExpandLabel(new EncryptionContext(serverTraffic, Label(Tls13Constants.KeyLabel), empty, 16, hash)).Bytes));
			Assert.Equal(ServerHsIv, Hex(protector.ExpandLabel(new EncryptionContext(serverTraffic, Label(Tls13Constants.IvLabel), empty, 12, hash)).Bytes));
		}
	}

	[Fact]
	public void KeyScheduler_FinishedVerifyData_IsHmacOfTranscriptHashUnderFinishedKey()
	{
		// RFC 8446 4.4.4. The "finished" label is a hidden text, so the finished key is expanded
		// with the program's own label and only the HMAC over the transcript hash is checked.
		var protector = new RecordProtector();
		var hashes = new HashServiceFactory();
		var secret = new Secret((Segment<byte>)Bytes(ServerHsTraffic));
		byte[] transcript = System.Text.Encoding.ASCII.GetBytes("ClientHello...CertificateVerify");
		Segment<byte> verifyData = new KeyScheduler(hashes, protector).DeriveSecret(secret, (Segment<byte>)transcript, HashingAlgorithmId.SHA256).Data;

		Secret finishedKey;
		using (HashComputer2 hash = hashes.CreateHashComputer(HashingAlgorithmId.SHA256))
			finishedKey = protector.ExpandLabel(new EncryptionContext(secret, Tls13Constants.Finished, new ValidatedBytes(Segment<byte>.Empty), 32, hash));
		using (var hmac = new HMACSHA256(finishedKey.Bytes.ToArray()))
		using (var sha = SHA256.Create())
			Assert.Equal(Hex((Segment<byte>)hmac.ComputeHash(sha.ComputeHash(transcript))), Hex(verifyData));
	}

	// Runs the client's first handshake step as the registry builds it and returns the next step
	// (which waits for the ServerHello) and the ClientHello it produced.
	private static IStreamEntry SendClientHello(ProcessorRegistry registry, out ClientHelloMessage hello)
	{
		var state = new HandshakeState((Segment<SignatureScheme>)new[] { SignatureScheme.Aes128GcmSha256 },
			(Segment<ExtensionType2>)new[] { ExtensionType2.X25519 }, (Segment<CipherSuite>)new[] { CipherSuite.EcdsaSecp256r1Sha256 });
		// No server name is set: writing server_name stops at a hidden text (the ASCII encoding is
		// looked up by a hidden name).
		// Key-share generation stops at a hidden text (the curve's key factory is looked up by a
		// hidden algorithm name), so the hello is built without key shares (the flag that gates them
		// carries the name AllowResumption).
		state.AllowResumption = false;
		Tls13Result<HandshakeContext> sent = registry.CreateEntry(0, NullLogger.Instance).ProcessMessage(new RecordStore(state));
		Assert.False(sent.IsError, sent.IsError ? sent.Error.Message + sent.Error.Exception.Match(e => e.ToString(), () => "") : null);
		hello = (ClientHelloMessage)sent.Value.Connections[0].Source;
		return sent.Value.Context;
	}

	[Fact]
	public void ClientHello_BuiltByClient_ParsesBackWithItsExtensions()
	{
		using (var registry = new ProcessorRegistry())
		{
			ClientHelloMessage hello;
			SendClientHello(registry, out hello);
			ParseResult<HandshakeMessage2> parsed = new ExtensionsDeserializer(new ExtensionPolicy()).Read(hello.Body);
			var back = (ClientHelloMessage)parsed.Value.GetValue();

			Assert.Equal(NamedGroup.Tls12, back.LegacyVersion);
			Assert.Equal(Hex(hello.Random), Hex(back.Random));
			Assert.Equal(32, back.SessionId.Count);
			Assert.Equal(new ushort[] { 0x1301 }, back.CipherSuites.ToArray());
			SupportedVersionsExtension versions = back.GetExtensions(ExtensionType.SupportedVersions).Single().GetValue<SupportedVersionsExtension>();
			Assert.Contains(NamedGroup.Tls13, versions.Versions.ToArray());
			Assert.Equal(0, back.GetExtensions(ExtensionType.KeyShare).Single().GetValue<KeyShareExtension>().Entries.Count);
			Assert.Equal(new[] { ExtensionType2.X25519 }, back.GetExtensions(ExtensionType.SupportedGroups).Single().GetValue<SupportedGroupsExtension>().NamedGroups.ToArray());
			Assert.True(back.HasExtension(ExtensionType.SignatureAlgorithms));
		}
	}

	private static ServerHelloMessage ServerHello(ClientHelloMessage hello, byte[] random, ushort version)
	{
		byte[] share = new byte[32];
		share[0] = 9;
		var body = new System.Collections.Generic.List<byte> { 3, 3 };
		body.AddRange(random);
		body.Add((byte)hello.SessionId.Count);
		body.AddRange(hello.SessionId.ToArray());
		body.AddRange(new byte[] { 0x13, 0x01, 0 });
		body.AddRange(new byte[] { 0, 46, 0, 43, 0, 2, (byte)(version >> 8), (byte)version, 0, 51, 0, 36, 0, 29, 0, 32 });
		body.AddRange(share);
		var message = new System.Collections.Generic.List<byte> { 2, 0, (byte)(body.Count >> 8), (byte)body.Count };
		message.AddRange(body);
		return (ServerHelloMessage)new ServerHelloReader(new ExtensionPolicy()).Read((Segment<byte>)message.ToArray()).Value.GetValue();
	}

	[Fact]
	public void ServerHello_WithDowngradeMarkerOrOtherVersion_IsRefused()
	{
		// RFC 8446 4.1.3: a TLS 1.3 client must refuse a random ending in "DOWNGRD" 01 or 00, and a
		// supported_versions selection other than 0x0304.
		foreach (byte last in new byte[] { 1, 0 })
		{
			byte[] random = new byte[32];
			System.Text.Encoding.ASCII.GetBytes("DOWNGRD").CopyTo(random, 24);
			random[31] = last;
			AssertRefused(random, 0x0304);
		}
		byte[] plain = Enumerable.Repeat((byte)7, 32).ToArray();
		AssertRefused(plain, 0x0305);
		AssertRefused(plain, 0x0303);
		// The same reply with 0x0304 and a plain random passes these checks (here it goes on to
		// stop at the key share, as this client holds none; see SendClientHello).
		Tls13Result<HandshakeContext> accepted = Answer(plain, 0x0304);
		Assert.False(accepted.IsError && accepted.Error.Alert.Match(a => a.Second == AlertCode.IllegalParameter, () => false));
	}

	private static void AssertRefused(byte[] random, ushort version)
	{
		Tls13Result<HandshakeContext> result = Answer(random, version);
		Assert.True(result.IsError);
		Assert.Equal(AlertCode.IllegalParameter, result.Error.Alert.GetValue().Second);
	}

	private static Tls13Result<HandshakeContext> Answer(byte[] random, ushort version)
	{
		using (var registry = new ProcessorRegistry())
		{
			ClientHelloMessage hello;
			IStreamEntry waiting = SendClientHello(registry, out hello);
			return waiting.ProcessMessage(ServerHello(hello, random, version));
		}
	}

	[Fact]
	public void Record_SealedWithTrafficKey_OpensWithIt_AndAChangedByteFails()
	{
		// AES-GCM runs on Windows CNG only (CipherEngineFactory: NotSupported under Mono), so the
		// ChaCha20-Poly1305 suite is used. The writer and reader are built as KeyDerivationEngine
		// builds them. The expected record (an empty EncryptedExtensions message) was computed with
		// an independent ChaCha20-Poly1305 (Python "cryptography"): nonce = IV xor sequence 0,
		// additional data = the outer record header.
		const SignatureScheme suite = SignatureScheme.ChaCha20Poly1305Sha256;
		var suites = new AeadCipherSuiteProvider();
		var key = new ValidatedKeyMaterial((Segment<byte>)Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(), suites.GetSecurityLevel(suite));
		var iv = new ValidatedKeyBlob((Segment<byte>)Bytes(ServerHsIv), suites.GetNonceSize(suite));
		AeadEncryptor2 sealer = suites.CreateAeadEncryptor(suite, key);
		sealer.Initialize(iv);
		AeadDecryptor2 opener = suites.CreateAeadDecryptor(suite, key);
		opener.Initialize(iv);

		byte[] message = { 8, 0, 0, 2, 0, 0 };
		var written = new SequenceCounters();
		Tls13Result<RecordBytes> sealedRecord = new RecordEncoder().EncodeRecord((Segment<byte>)message, AlertLevel.Handshake, OptionBase.Some<WriteSettings>(sealer), written);
		Assert.False(sealedRecord.IsError);
		byte[] record = sealedRecord.Value.Bytes.ToArray();
		Assert.Equal("17030300171e99c2aeb00e67a3c4f152d248aa470f196a61b799c51c", Hex(record));
		Assert.Equal(1UL, written.SequenceNumber);

		var decryptor = new RecordDecryptor();
		var read = new SequenceCounters();
		foreach (int index in new[] { 5, record.Length - 1 })
		{
			byte[] changed = (byte[])record.Clone();
			changed[index] ^= 1;
			Tls13Result<HandshakeParameters> refused = decryptor.DecodeRecord((Segment<byte>)changed, Option<RecordHeader>.Empty, OptionBase.Some<IPayloadHandler>(opener), read);
			Assert.True(refused.IsError);
			Assert.Equal(AlertCode.BadRecordMac, refused.Error.Alert.GetValue().Second);
		}
		Assert.Equal(0UL, read.ReadSequence);

		Tls13Result<HandshakeParameters> opened = decryptor.DecodeRecord((Segment<byte>)record, Option<RecordHeader>.Empty, OptionBase.Some<IPayloadHandler>(opener), read);
		Assert.False(opened.IsError);
		Assert.Equal(AlertLevel.Handshake, opened.Value.MessageType);
		Assert.Equal(Hex((Segment<byte>)message), Hex(opened.Value.SecondBytes));
		Assert.Equal(1UL, read.ReadSequence);
	}

	private static byte[] CertificateRequest(byte[] context)
	{
		// RFC 8446 4.3.2: context<0..255>, then extensions<2..2^16-1> holding signature_algorithms
		// with ecdsa_secp256r1_sha256.
		var message = new System.Collections.Generic.List<byte> { 13, 0, 0, (byte)(context.Length + 11), (byte)context.Length };
		message.AddRange(context);
		message.AddRange(new byte[] { 0, 8, 0, 13, 0, 4, 0, 2, 4, 3 });
		return message.ToArray();
	}

	[Fact]
	public void CertificateRequest_WithExtension_SerializesBackToTheBytesItWasReadFrom()
	{
		byte[] request = CertificateRequest(new byte[] { 1, 2 });
		var parsed = (KeyExchangeMessage)new KeyExchangeDeserializer(new ExtensionPolicy()).Read((Segment<byte>)request).Value.GetValue();
		var built = new KeyExchangeMessage(parsed.RequestContext, parsed.Extensions);
		Assert.Equal(Hex((Segment<byte>)request), Hex(new KeyExchangeSerializer().Serialize(built)));
	}

	// A step with no handler of its own; it holds the transcript the handshake steps share.
	private sealed class Step : HandshakeMessage4
	{
		public Step(IEntryFactory factory, Option<HandshakeWriter> records)
			: base(factory, new CertificateSerializer(), EntryState.Client, EntryKind.Finished, 0, records)
		{
		}
	}

	// A client with no certificate, so a request is answered by an empty Certificate message.
	private sealed class NoCertificate : CertificateIdentity
	{
		public override CertificateChain SelectClientCertificateChain(Segment<DistinguishedName> issuers, EntryState role) { return null; }
		public override Segment<CertificateEntry> GetCertificateEntries(CertificateChain certificateChain, ChainRequestMode mode) { throw new NotSupportedException(); }
		public override CipherInfo SignCertificateVerify(Certificate certificate, System.Collections.Generic.IEnumerable<CipherSuite> peerSchemes, Segment<byte> transcriptHash, EntryState role) { throw new NotSupportedException(); }
		public override Option<CertificateChain> ParseCertificateChain(Segment<CertificateEntry> entries) { throw new NotSupportedException(); }
		public override bool VerifyCertificateVerify(Certificate certificate, Segment<byte> signature, CipherSuite scheme, Segment<byte> transcriptHash, EntryState role) { throw new NotSupportedException(); }
		public override CertificateAlert ValidateCertificateChain(CertificateChain certificateChain, HostName hostName) { throw new NotSupportedException(); }
		public override bool IsSupportedScheme(CipherSuite scheme) { throw new NotSupportedException(); }
		public override bool HasLeafSignatureScheme(CertificateChain certificateChain, CipherSuite scheme) { throw new NotSupportedException(); }
		public override void Dispose() { }
	}

	[Fact]
	public void ClientCertificate_AnsweringRequest_EntersRequestAndCertificateInTranscriptOnce()
	{
		// RFC 8446 4.4.1. In the handshake the request (empty context) is already in the shared
		// transcript when the Certificate is sent.
		byte[] requestBytes = CertificateRequest(new byte[0]);
		var request = (KeyExchangeMessage)new KeyExchangeDeserializer(new ExtensionPolicy()).Read((Segment<byte>)requestBytes).Value.GetValue();
		byte[] certificate = { 11, 0, 0, 4, 0, 0, 0, 0 };

		using (var registry = new ProcessorRegistry())
		using (HandshakeWriter writer = new HashServiceFactory().CreateWriter(SignatureScheme.Aes128GcmSha256))
		using (var step = new Step(registry, OptionBase.Some(writer)))
		{
			step.ReceiveMessage(request);
			var sent = new System.Collections.Generic.List<DisposableGuard>();
			Tls13Result<System.Collections.Generic.List<DisposableGuard>> result = CertificateRequestHandler.BuildClientCertificates((Option<KeyExchangeMessage>)request, null, sent, new NoCertificate(), writer, step);
			Assert.False(result.IsError);
			Assert.Single(sent);
			using (var sha = SHA256.Create())
				Assert.Equal(Hex((Segment<byte>)sha.ComputeHash(requestBytes.Concat(certificate).ToArray())), Hex(writer.TranscriptHash));
		}
	}

	[Fact]
	public void Tls13Socket_BeginReceiveAndBeginSend_ReceiveFromAndSendToThePeer()
	{
		// Before the handshake the socket passes bytes through its connection unchanged.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
		{
			client.Connect(listener.LocalEndpoint);
			using (Socket peer = listener.AcceptSocket())
			{
				listener.Stop();
				peer.ReceiveTimeout = 10000;
				var socket = new TlsSocket4(new HandshakeContext2(new SocketConnection(client), new SocketWrapper(client), new TlsSocket3(client), TlsSession2.Instance), NullLogger.Instance);
				// TlsSocket3 copies its timeout to the socket it switches to.
				socket.Timeout = 10000;

				peer.Send(new byte[] { 1, 2, 3 });
				byte[] received = new byte[3];
				Assert.Equal(3, socket.EndReceive(socket.BeginReceive(received, 0, 3, SocketFlags.None, null, null)));
				Assert.Equal(new byte[] { 1, 2, 3 }, received);

				Assert.Equal(2, socket.EndSend(socket.BeginSend(new byte[] { 4, 5 }, 0, 2, SocketFlags.None, null, null)));
				byte[] sent = new byte[2];
				Assert.Equal(2, peer.Receive(sent));
				Assert.Equal(new byte[] { 4, 5 }, sent);

				// 0 means no limit and 250 is raised to 1000, so a reply that comes after 300 ms is received.
				foreach (int timeout in new[] { 0, 250 })
				{
					socket.Timeout = timeout;
					IAsyncResult pending = socket.BeginReceive(received, 0, 1, SocketFlags.None, null, null);
					System.Threading.Thread.Sleep(300);
					peer.Send(new byte[] { 7 });
					Assert.Equal(1, socket.EndReceive(pending));
					Assert.Equal(7, received[0]);
				}
			}
		}
	}
}
