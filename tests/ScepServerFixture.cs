/*
 * Builds test servers in a fresh temp folder. OpenSSL makes a CA key and certificate for a
 * scepserver depot, then scepserver and an OpenSSL TLS server start on free loopback ports. A
 * 1024-bit client certificate and key are imported into the Mono My store, and their thumbprint is
 * exposed. Run executes a tool to completion and throws with its stderr on a nonzero exit. Start
 * launches a long-running server and polls its port until it accepts a connection. Tests read CA
 * certificates and the issued-certificate index through CaCert and Issued, and Dispose kills both
 * servers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace keymanagerScep.Tests
{
    /// <summary>
    /// scepserver(openssl製の1024ビットCA)、TLSの相手のopenssl s_server、Monoのストアにある1024ビット鍵の証明書
    /// </summary>
    public class ScepServerFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps each run's depot and key files apart.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "kms-" + Guid.NewGuid().ToString("N"));
        public int ScepPort { get; } = FreePort();
        public int TlsPort { get; } = FreePort();
        public string Thumbprint { get; }
        private readonly Process scepServer;
        private readonly Process tlsServer;

        public ScepServerFixture()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "depot"));
            Run("openssl", "genrsa -traditional -out k.pem 1024");
            Run("openssl", "req -x509 -key k.pem -out depot/ca.pem -subj \"/CN=Test SCEP CA\" -days 30");
            // The CA key is stored encrypted under the same passphrase that scepserver later gets
            // through -capass.
            Run("openssl", "rsa -in k.pem -traditional -des3 -passout pass:secret -out depot/ca.key");
            // Creates a separate depot named init, whose ca.pem CaCert("init") returns, apart from
            // the depot the running server uses.
            Run("scepserver", "ca -init -depot init");
            scepServer = Start("scepserver", "-depot depot -capass secret -port " + ScepPort, ScepPort);
            // Self-signed, so a client that checks server certificates rejects this TLS server.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout t.key -out t.pem -subj /CN=localhost -days 30");
            // With -www, s_server answers HTTP requests with a status page rather than SCEP
            // responses.
            tlsServer = Start("openssl", "s_server -accept 127.0.0.1:" + TlsPort + " -cert t.pem -key t.key -www", TlsPort);

            Run("openssl", "req -x509 -newkey rsa:1024 -nodes -keyout c.key -out c.pem -subj \"/CN=Client Key\" -days 30");
            Run("openssl", "x509 -in c.pem -outform DER -out c.cer");
            // Explicit SHA1 MAC and 3DES PBE algorithms are used here in place of the OpenSSL
            // defaults.
            Run("openssl", "pkcs12 -export -in c.pem -inkey c.key -out c.pfx -passout pass:pw -macalg sha1 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES");
            Run("certmgr", "-add -c My c.cer");
            // The certificate is added first, and its private key is imported afterwards from the
            // password-protected PFX.
            Run("certmgr", "-importKey -c -p pw My c.pfx");
            Thumbprint = new X509Certificate2(Path.Combine(Dir, "c.cer")).Thumbprint;
        }

        /// <summary>
        /// depotまたはinitのCA証明書(Base64のDER)
        /// </summary>
        public string CaCert(string depot)
        {
            // Reads the PEM certificate and returns its raw DER bytes in Base64, the form requests
            // take as caCert.
            return Convert.ToBase64String(new X509Certificate2(Path.Combine(Dir, depot, "ca.pem")).RawData);
        }

        public string Issued()
        {
            var index = Path.Combine(Dir, "depot", "index.txt");
            // Gives an empty string until the server has issued anything, so Contains checks
            // simply come out false.
            return File.Exists(index) ? File.ReadAllText(index) : "";
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so a server
            // can bind the number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Stderr is read asynchronously while stdout is drained, so neither full pipe can
                // block the child before it exits.
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + args + ": " + error.Result);
                }
            }
        }

        private Process Start(string file, string args, int port)
        {
            var process = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true });
            // Tries up to 100 times at 100 ms intervals, about ten seconds, before giving up.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return process;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException(file + " does not listen on " + port);
        }

        public void Dispose()
        {
            scepServer.Kill();
            tlsServer.Kill();
        }
    }
}
