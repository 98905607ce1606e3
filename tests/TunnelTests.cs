using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Starts SslTunnel.exe under Mono and drives it through 127.0.0.1:5555, as its users do. Port 5555
/// and the single-instance check allow one program at a time, so all tests stay in this one class,
/// which xunit runs serially.
/// </summary>
public class TunnelTests
{
    // The fresh O gives every run a new subject, since Mono's store files certificates by subject hash.
    private static readonly X509Certificate2 trusted = MakeCertificate(true);

    [Fact]
    public void RelaysBothWays()
    {
        using var server = new TlsServer(trusted);
        using var program = new TunnelProgram();
        int port = FreePort();
        program.Send($"a:{port}:localhost:{server.Port}");

        AssertRelays(port, "hello ", "world");
        Assert.Equal("hello world", server.Received);
    }

    [Fact]
    public void ClosesClientWhenServerIsUntrustedOrUnreachable()
    {
        using var server = new TlsServer(MakeCertificate(false));
        using var program = new TunnelProgram();
        int untrusted = FreePort(), unreachable = FreePort();
        program.Send($"a:{untrusted}:localhost:{server.Port}", $"a:{unreachable}:localhost:{FreePort()}");

        foreach (int port in new[] { untrusted, unreachable })
        {
            using TcpClient client = Connect(port);
            NetworkStream stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes("secret"));
            int count;
            try
            {
                count = stream.Read(new byte[16]);
            }
            catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset })
            {
                count = 0;
            }
            Assert.Equal(0, count);
        }
        Assert.Equal("", server.Received);
    }

    [Fact]
    public void DeleteStopsOnlyThatTunnel()
    {
        using var server = new TlsServer(trusted);
        using var program = new TunnelProgram();
        int deleted = FreePort(), kept = FreePort();
        program.Send($"a:{deleted}:localhost:{server.Port}", $"a:{kept}:localhost:{server.Port}");
        Connect(deleted).Dispose();

        program.Send($"d:{deleted}");
        Assert.True(Refuses(deleted));
        AssertRelays(kept, "still here");
    }

    [Fact]
    public void QuitStopsTunnelsAndExits()
    {
        using var server = new TlsServer(trusted);
        using var program = new TunnelProgram();
        int port = FreePort();
        program.Send($"a:{port}:localhost:{server.Port}");
        // A connection still open through the tunnel doesn't keep the program running.
        using TcpClient open = Connect(port);
        open.GetStream().Write(Encoding.ASCII.GetBytes("open"));
        open.GetStream().ReadExactly(new byte[4]);

        program.Send("QUIT");
        Assert.True(program.Process.WaitForExit(5000));
        Assert.True(Refuses(port));
    }

    [Fact]
    public void BadNumberSkipsRestOfBatchOnly()
    {
        using var server = new TlsServer(trusted);
        using var program = new TunnelProgram();
        int skipped = FreePort(), port = FreePort();
        program.Send("a:abc:localhost:1", $"a:{skipped}:localhost:{server.Port}");
        program.Send($"a:{port}:localhost:{server.Port}");

        AssertRelays(port, "next batch");
        Assert.True(Refuses(skipped));
    }

    [Fact]
    public void SecondStartExitsAndFirstStillServes()
    {
        using var server = new TlsServer(trusted);
        using var program = new TunnelProgram();
        using var second = new TunnelProgram();
        Assert.True(second.Process.WaitForExit(5000));

        int port = FreePort();
        program.Send($"a:{port}:localhost:{server.Port}");
        AssertRelays(port, "first");
    }

    /// <summary>
    /// Writes each message to the tunnel and expects the server's answer, the same text in upper case.
    /// </summary>
    private static void AssertRelays(int port, params string[] messages)
    {
        using TcpClient client = Connect(port);
        NetworkStream stream = client.GetStream();
        foreach (string message in messages)
        {
            stream.Write(Encoding.ASCII.GetBytes(message));
            byte[] answer = new byte[message.Length];
            stream.ReadExactly(answer);
            Assert.Equal(message.ToUpperInvariant(), Encoding.ASCII.GetString(answer));
        }
    }

    /// <summary>
    /// Connects to 127.0.0.1:port, retrying for a few seconds while nothing listens there yet.
    /// </summary>
    private static TcpClient Connect(int port)
    {
        for (DateTime deadline = DateTime.Now.AddSeconds(5); ; Thread.Sleep(100))
        {
            try
            {
                return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
            }
            catch (SocketException) when (DateTime.Now < deadline)
            {
            }
        }
    }

    /// <summary>
    /// Whether a connect to 127.0.0.1:port is refused within a few seconds.
    /// </summary>
    private static bool Refuses(int port)
    {
        for (DateTime deadline = DateTime.Now.AddSeconds(5); DateTime.Now < deadline; Thread.Sleep(100))
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
            }
            catch (SocketException)
            {
                return true;
            }
        }
        return false;
    }

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A self-signed certificate for localhost; a trusted one is added to Mono's store with cert-sync.
    /// </summary>
    private static X509Certificate2 MakeCertificate(bool trust)
    {
        CertificateRequest request = new CertificateRequest("CN=localhost, O=" + Guid.NewGuid(), RSA.Create(2048),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        if (trust)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, certificate.ExportCertificatePem());
            using Process sync = Process.Start("cert-sync", "--user " + file);
            Assert.True(sync.WaitForExit(60000) && sync.ExitCode == 0);
        }
        return certificate;
    }

    /// <summary>
    /// A TLS server on 127.0.0.1 that answers each read with the same text in upper case.
    /// </summary>
    private sealed class TlsServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder received = new StringBuilder();

        public TlsServer(X509Certificate2 certificate)
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, certificate));
                }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string Received
        {
            get { lock (received) return received.ToString(); }
        }

        private void Serve(TcpClient client, X509Certificate2 certificate)
        {
            using (client)
            using (SslStream stream = new SslStream(client.GetStream()))
            {
                try
                {
                    stream.AuthenticateAsServer(certificate);
                    byte[] bytes = new byte[2048];
                    int count;
                    while ((count = stream.Read(bytes)) > 0)
                    {
                        string text = Encoding.ASCII.GetString(bytes, 0, count);
                        lock (received) received.Append(text);
                        stream.Write(Encoding.ASCII.GetBytes(text.ToUpperInvariant()));
                    }
                }
                catch (Exception)
                {
                    // the tunnel closed or refused the connection
                }
            }
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// SslTunnel.exe run by Mono, ready once 5555 accepts; killed on Dispose if still running.
    /// </summary>
    private sealed class TunnelProgram : IDisposable
    {
        public readonly Process Process;

        public TunnelProgram()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "SslTunnel.exe"))
            {
                RedirectStandardOutput = true,
            };
            Process = Process.Start(info);
            Process.BeginOutputReadLine();
            Connect(5555).Dispose();
        }

        /// <summary>
        /// Sends one batch: each line ends in CRLF, and END closes it.
        /// </summary>
        public void Send(params string[] lines)
        {
            using TcpClient client = Connect(5555);
            client.GetStream().Write(Encoding.ASCII.GetBytes(string.Join("", Array.ConvertAll(lines, line => line + "\r\n")) + "END"));
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
        }
    }
}
