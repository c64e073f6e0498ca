// Test helper: a local FTP server (Debian's python3-pyftpdlib) on a free port of 127.0.0.1, serving a
// temporary folder to one user, for the tests of one class.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace torvovio.Tests
{
    /// <summary>
    /// xUnit creates this once per test class through IClassFixture and disposes it after that
    /// class's tests. Disposing stops the server and deletes its folder.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torvovio-ftp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly Process m_process;

        public string Address => $"127.0.0.1:{Port}";

        public FtpServer()
        {
            Directory.CreateDirectory(Dir);
            // Port 0 lets the system choose a free port. The port is read, then released for the
            // server to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {Port} -w -d {Dir} -u user -P secret") { RedirectStandardError = true, RedirectStandardOutput = true });
            // Both output streams are redirected and drained by empty handlers, so the server's
            // output is read and thrown away.
            m_process.ErrorDataReceived += (sender, e) => { };
            m_process.OutputDataReceived += (sender, e) => { };
            m_process.BeginErrorReadLine();
            m_process.BeginOutputReadLine();
            // Tries to connect every 100 ms. After 100 failed retries the filter stops matching,
            // and the SocketException leaves the constructor.
            for ( int i = 0; ; i++ ) {
                try {
                    using ( new TcpClient("127.0.0.1", Port) )
                        return;
                }
                catch ( SocketException ) when ( i < 100 ) {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
