/*
 * Holds three separate pieces. The first is an extension that reports whether an ISocket is a
 * HandledSocket and, if so, its native Socket. The second is a watchdog whose background thread
 * polls a connection's socket and probes its owner. The third is a set of master-secret
 * calculators: one derives 48 bytes from a stored secret through a PRF, the other asks a key
 * agreement to derive the result. The watchdog thread runs only after Start, and Dispose only asks
 * it to stop.
 */
using System;
using System.Net.Sockets;
using Rebex.Net;
using Rebex.Security.Certificates;

internal static class SocketExtensions
{
	internal struct SocketHandleInfo
	{
		public SocketHandleInfo(bool isWrapped, Option<Socket> handle)
		{
			this = default(SocketExtensions.SocketHandleInfo);
			this.isWrapped = isWrapped;
			this.handle = handle;
		}

		public bool IsWrapped
		{
			get
			{
				return this.isWrapped;
			}
		}

		public Option<Socket> Handle
		{
			get
			{
				return this.handle;
			}
		}

		[FieldOnly]
		private bool isWrapped;

		[FieldOnly]
		private readonly Option<Socket> handle;
	}

	public static SocketExtensions.SocketHandleInfo GetSocketInfo(this ISocket socket)
	{
		if (socket == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(26998));
		}
		// Only HandledSocket carries a native Socket; any other implementation reports IsWrapped
		// false and an empty Option.
		HandledSocket handledSocket = socket as HandledSocket;
		if (handledSocket != null)
		{
			return new SocketExtensions.SocketHandleInfo(true, handledSocket.NativeSocket);
		}
		return new SocketExtensions.SocketHandleInfo(false, OptionBase.None<Socket>());
	}
}

internal class ConnectionWatchdog : IDisposable
{
	private readonly int threadId;

	private readonly ConnectionWatchdog.WatchdogThread watchdogThread;

	public ConnectionWatchdog(IConnectionProbe owner, string threadName)
	{
		this.watchdogThread = new ConnectionWatchdog.WatchdogThread(owner, threadName);
		// The thread is created but not started here, so its id is known before Start.
		this.threadId = this.watchdogThread.thread.ManagedThreadId;
	}

	public void Start()
	{
		this.watchdogThread.StartThread();
	}

	~ConnectionWatchdog()
	{
		this.Dispose(false);
	}

	public void Dispose()
	{
		this.Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		ConnectionWatchdog.WatchdogThread current = this.watchdogThread;
		if (current != null)
		{
			// Only requests a stop. The thread notices after its current Poll returns, which can
			// take up to five seconds, and nothing waits for it.
			current.stopRequested = true;
		}
	}

	public int ThreadId
	{
		get
		{
			return this.threadId;
		}
	}

	private class WatchdogThread
	{
		internal readonly ISocket socket;

		internal readonly WeakReference ownerReference;

		internal readonly System.Threading.Thread thread;

		internal volatile bool stopRequested;

		public WatchdogThread(IConnectionProbe owner, string threadName)
		{
			this.socket = owner.Peer;
			// The owner is held weakly so this thread does not keep it alive, and once it is
			// collected the loop exits. The socket itself is held strongly.
			this.ownerReference = new WeakReference(owner, false);
			this.thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Run));
			this.thread.Name = threadName;
			this.thread.IsBackground = true;
		}

		public void StartThread()
		{
			this.thread.Start();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool ProbeOwner()
		{
			IConnectionProbe owner = this.ownerReference.Target as IConnectionProbe;
			if (owner != null)
			{
				return owner.IsAlive();
			}
			return false;
		}

		private void Run()
		{
			while (!this.stopRequested)
			{
				bool flag;
				try
				{
					// Poll waits up to 5,000,000 microseconds (five seconds) for the socket to
					// become readable.
					flag = this.socket.Poll(5000000, SelectMode.SelectRead);
				}
				catch
				{
					// A Poll exception is handled like readability, so the owner is probed once
					// more and the loop then ends because stopRequested is set.
					flag = true;
					this.stopRequested = true;
				}
				if (flag)
				{
					// When the socket is readable, the thread ends if the owner is gone or reports
					// it is not alive. On a quiet timeout it only checks that the owner still
					// exists.
					if (!this.ProbeOwner())
					{
						return;
					}
				}
				else if (!this.ownerReference.IsAlive)
				{
					return;
				}
			}
		}
	}
}

internal abstract class MasterSecretCalculator : IDisposable
{
    protected const string MasterSecretLabel = "master secret";

    protected const int Tls12Version = 0x0303;

    public abstract byte[] ComputeMasterSecret(TlsProtocol protocol, SignatureHashAlgorithm hashAlgorithm, byte[] clientServerRandomBytes);

    public abstract void Dispose();
}

internal class LegacyMasterSecret : MasterSecretCalculator
{
    private readonly byte[] masterSecret;

    public byte[] MasterSecret
    {
        get { return this.masterSecret; }
    }

    public LegacyMasterSecret(byte[] masterSecret)
    {
        this.masterSecret = masterSecret;
    }

    public override byte[] ComputeMasterSecret(TlsProtocol protocol, SignatureHashAlgorithm hashAlgorithm, byte[] clientServerRandomBytes)
    {
        // Protocol values below 0x0303 always use the MD5SHA1 PRF, whatever hash was passed.
        if ((int)protocol < Tls12Version)
        {
            hashAlgorithm = SignatureHashAlgorithm.MD5SHA1;
        }
        CombinedPrfDeriveBytes prf = new CombinedPrfDeriveBytes(hashAlgorithm, this.masterSecret, StringLookup.GetString(31405), clientServerRandomBytes);
        try
        {
            return prf.GetBytes(48);
        }
        finally
        {
            prf.Reset();
        }
    }

    public override void Dispose()
    {
        // Zeroes the array passed to the constructor, which MasterSecret also returns, so every
        // holder of that array sees the cleared value.
        Array.Clear(this.masterSecret, 0, this.masterSecret.Length);
    }
}

internal class Tls12MasterSecret : MasterSecretCalculator
{
	private readonly KeyAgreement keyAgreement;

	public Tls12MasterSecret(KeyAgreement keyAgreement)
	{
		this.keyAgreement = keyAgreement;
	}

	public override byte[] ComputeMasterSecret(TlsProtocol protocol, SignatureHashAlgorithm hashAlgorithm, byte[] clientServerRandomBytes)
	{
		HashRequest request = new HashRequest();
		request.AlgorithmName = StringLookup.GetString(31583);
		request.Data = TextEncodings.AsciiEncoding.GetBytes(StringLookup.GetString(31405));
		request.Payload = clientServerRandomBytes;
		// The hash algorithm id is set only for protocol 0x0303 and above; below that it keeps the
		// HashRequest default.
		if ((int)protocol >= Tls12Version)
		{
			request.Algorithm = AlgorithmNames.GetHashAlgorithmId(hashAlgorithm.ToString());
		}
		request.Offset = (int)protocol;
		return this.keyAgreement.DeriveKeyMaterial(request);
	}

	public override void Dispose()
	{
		// Disposing the calculator disposes the key agreement it was given.
		this.keyAgreement.Dispose();
	}
}
