/*
 * Runs the built VIESValidation.exe as a child process under mono and checks which files appear in
 * a fresh temporary working folder. The VIES_URL environment variable points the program at the
 * stub, at a port with nothing listening, or at a raw socket that the test drives by hand. The
 * stub starts once, when StubUrl is first initialised, so every test shares it. The window tests
 * need timeout and xdotool on the path, and they find the program's windows by title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace VIES.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Climbs five folders up from the test output folder to the program's Debug build, so it
        /// depends on both projects keeping their current folder depth.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/VIESValidation.exe"));
        /// <summary>
        /// The static initialiser calls StartStub once, before any test uses the URL, so all tests
        /// share one stub.
        /// </summary>
        private static readonly string StubUrl = StartStub();

        // Runs the VIES stand-in for the whole test run and waits until it takes connections.
        private static string StartStub()
        {
            int port = FreePort();
            // The stub loops forever, so a background thread is needed to let the test host exit
            // when the run ends.
            new Thread(() => ViesStub.Program.Main(new[] { "http://127.0.0.1:" + port + "/" })) { IsBackground = true }.Start();
            // Tries for about 10 seconds (100 tries, 100 ms apart); if no connection succeeds, the
            // loop just ends and the URL is still returned.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // The stub answers every request whatever its path, so only the host and port here
            // must match.
            return "http://127.0.0.1:" + port + "/taxation_customs/vies/vatResponse.html";
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port. The listener is stopped at once, so the
            // port is left with nothing listening until the stub or the program uses it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts the built program under mono, as its caller does, in a fresh working folder.
        private static Process Start(string folder, string viesUrl, params string[] args)
        {
            // ArgumentList passes each argument on its own, so paths that contain spaces need no
            // quoting.
            ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = folder };
            info.ArgumentList.Add(Exe);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["VIES_URL"] = viesUrl;
            return Process.Start(info);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        // Waits for the window with this title and sends it one key.
        private static void PressKey(string title, string key)
        {
            // xdotool search --sync blocks until a window whose name matches appears, and timeout
            // stops it after 20 seconds; in that case ReadLine gives null and the assert below
            // fails.
            Process search = Process.Start(new ProcessStartInfo("timeout", new[] { "20", "xdotool", "search", "--sync", "--name", title }) { RedirectStandardOutput = true });
            string window = search.StandardOutput.ReadLine();
            search.WaitForExit();
            Assert.NotNull(window);
            Process.Start("xdotool", new[] { "key", "--window", window, key }).WaitForExit();
        }

        [Fact]
        public void WrongArgumentCountWritesViesTxt()
        {
            string folder = NewFolder();
            using (Process process = Start(folder, StubUrl, "RO", "12345678"))
            {
                // WaitForExit returns false after 30 seconds, so a program that never exits fails
                // the test instead of hanging it.
                Assert.True(process.WaitForExit(30000));
            }
            // Only two arguments are passed, not the three used in the other tests.
            Assert.Equal("Parametri incorecti!", File.ReadAllText(Path.Combine(folder, "vies.txt")));
        }

        [Fact]
        public void CheckWritesTheTradersThreeLines()
        {
            string folder = NewFolder();
            using (Process process = Start(folder, StubUrl, "RO", "12345678", Path.Combine(folder, "listed.txt")))
            {
                Assert.True(process.WaitForExit(30000));
            }
            using (Process process = Start(folder, StubUrl, "RO", "11111111", Path.Combine(folder, "unlisted.txt")))
            {
                Assert.True(process.WaitForExit(30000));
            }
            // 12345678 is a listed trader and 11111111 is not; the unlisted number still gives all
            // three labels, each with an empty value.
            Assert.Equal(new[] { "Raspuns:Yes, valid VAT number", "Denumire:Exemplu Comert and Servicii SRL", "Adresa:Str. Florilor 10 Bucuresti 010101" }, File.ReadAllLines(Path.Combine(folder, "listed.txt")));
            Assert.Equal(new[] { "Raspuns:", "Denumire:", "Adresa:" }, File.ReadAllLines(Path.Combine(folder, "unlisted.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "vies.txt")));
        }

        [Fact]
        public void ServiceFailureWritesErrorToViesTxt()
        {
            string folder = NewFolder();
            // FreePort's port has nothing listening, so the connection is refused.
            using (Process process = Start(folder, "http://127.0.0.1:" + FreePort() + "/", "RO", "12345678", Path.Combine(folder, "result.txt")))
            {
                Assert.True(process.WaitForExit(30000));
            }
            Assert.StartsWith("Eroare:", File.ReadAllText(Path.Combine(folder, "vies.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "result.txt")));

            // A connection that breaks while the page is being read is a service failure too.
            string cut = NewFolder();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Process process = Start(cut, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", "RO", "12345678", Path.Combine(cut, "result.txt")))
            {
                // Poll takes microseconds, so this waits up to 30 seconds for the program to
                // connect.
                Assert.True(listener.Server.Poll(30000000, SelectMode.SelectRead));
                using (Socket client = listener.AcceptSocket())
                {
                    // Reads the request once, up to 64 KiB, before answering.
                    client.Receive(new byte[65536]);
                    // The header promises 1000 body bytes but only 6 follow, so the reader keeps
                    // waiting for the rest.
                    client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n<html>"));
                    // Gives the partial response time to reach the program before the connection
                    // is cut.
                    Thread.Sleep(500);
                    // Lingering with a zero timeout makes the socket's disposal at the end of the
                    // using block reset the connection instead of closing it cleanly, so the read
                    // fails midway.
                    client.LingerState = new LingerOption(true, 0);
                }
                Assert.True(process.WaitForExit(30000));
            }
            listener.Stop();
            Assert.StartsWith("Eroare:", File.ReadAllText(Path.Combine(cut, "vies.txt")));
            Assert.False(File.Exists(Path.Combine(cut, "result.txt")));
        }

        [Fact]
        public void EscapeDuringRequestEndsWithNothingWritten()
        {
            string folder = NewFolder();
            // This listener never accepts, so the program's connection waits in the backlog and
            // its request gets no answer.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (Process process = Start(folder, "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/", "RO", "12345678", Path.Combine(folder, "result.txt")))
            {
                Assert.True(silent.Server.Poll(30000000, SelectMode.SelectRead));
                // Escape goes to the main window while the request is still pending.
                PressKey("Form_CancelRequest", "Escape");
                Assert.True(process.WaitForExit(30000));
            }
            silent.Stop();
            Assert.False(File.Exists(Path.Combine(folder, "vies.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "result.txt")));
        }

        [Fact]
        public void FailedWriteShowsMessageBox()
        {
            string folder = NewFolder();
            // The missing folder is never created, so writing the result file fails.
            string output = Path.Combine(folder, "missing", "result.txt");
            using (Process process = Start(folder, StubUrl, "RO", "12345678", output))
            {
                // Return dismisses the message box so that the program can exit.
                PressKey("Preluare date tert extern!", "Return");
                Assert.True(process.WaitForExit(30000));
            }
            Assert.False(File.Exists(output));
        }
    }
}
