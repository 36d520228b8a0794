using System;
using System.Windows.Forms;
using System.Text;
using System.Security.Principal;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Rebex;
using Rebex.Net;

internal class SequencePair
{
    private Segment<byte> first;
    private Segment<byte> second;

    public SequencePair(Segment<byte> first, Segment<byte> second)
    {
        // Only First is checked; Second may be null, so readers of Second must handle that case.
        if (first.IsNull)
        {
            throw new ArgumentNullException(StringLookup.GetString(3484));
        }
        First = first;
        Second = second;
    }

    public Segment<byte> First
    {
        get { return first; }
        // Setters are private, so both segments are fixed once the constructor returns.
        private set { first = value; }
    }

    public Segment<byte> Second
    {
        get { return second; }
        private set { second = value; }
    }
}

namespace Rebex.TinySftpServer
{
    /// <summary>
    /// Runs a small SFTP and SCP server for one user until Enter or Ctrl+C.
    /// Arguments: [port] [user name] [password] [root folder] [host key file [key password]].
    /// Without a key file a 2048-bit RSA host key is generated at start.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 22;
            string userName = args.Length > 1 ? args[1] : "user";
            string password = args.Length > 2 ? args[2] : "password";
            string rootFolder = args.Length > 3 ? Path.GetFullPath(args[3]) : Environment.CurrentDirectory;

            ProtocolHost server = new ProtocolHost();
            server.LogWriter = new ConsoleLogWriter(LogLevel.Info);
            server.PrivateKeys.Add(args.Length > 4 ? new SshPrivateKey(File.ReadAllBytes(args[4]), args.Length > 5 ? args[5] : null) : GenerateHostKey());
            server.Users.AddUserWithRole(userName, password, rootFolder);
            server.StartListeningOnPort(port, ServerProtocol.Sftp);
            server.StartListeningOnPort(port, ServerProtocol.Scp);
            server.Start();
            Console.WriteLine("Serving '{0}' to user '{1}' on port {2}. Press Enter or Ctrl+C to stop.", rootFolder, userName, port);

            // Ctrl+C is turned into a normal stop, so Stop runs either way.
            ManualResetEvent stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopRequested.Set(); };
            Thread reader = new Thread(() => { Console.ReadLine(); stopRequested.Set(); });
            reader.IsBackground = true;
            reader.Start();
            stopRequested.WaitOne();

            server.Stop();
        }

        private static SshPrivateKey GenerateHostKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                return new SshPrivateKey(rsa.ExportParameters(true));
            }
        }
    }
}
