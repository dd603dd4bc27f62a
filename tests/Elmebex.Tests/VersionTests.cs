/*
 * Runs VersionCommand against a stub version-list server that each test starts as a separate
 * process under mono, then checks the returned Result and the text written to the console. The
 * constructor points the URL setting at the shared port and swaps the console streams. StartServer
 * is optional per test and writes the list to a temp file. Dispose stops the server, deletes that
 * file and restores the saved console streams and setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Elmebex.Tests
{
    public class VersionTests : IDisposable
    {
        const string Setting = "ELMEBEX_VERSION_LIST_URL";
        // VersionCommand reads the setting once per process, so all tests share this port.
        static readonly int Port = FreePort();
        /// <summary>
        /// The previous value and streams are kept so Dispose can put them back after each test.
        /// </summary>
        readonly string oldUrl = Environment.GetEnvironmentVariable(Setting);
        readonly TextReader oldIn = Console.In;
        readonly TextWriter oldOut = Console.Out;
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// GetTempFileName already creates the file, so Dispose deletes it even when no list was
        /// written.
        /// </summary>
        readonly string dataFile = Path.GetTempFileName();
        Process server;

        public VersionTests()
        {
            Environment.SetEnvironmentVariable(Setting, "http://127.0.0.1:" + Port + "/api/PluginFile/ElmebexVersionList?orderByDate=true");
            // An empty line answers the dialog with Cancel, so no link is opened.
            Console.SetIn(new StringReader("\n"));
            Console.SetOut(output);
        }

        public void Dispose()
        {
            // This stays null when a test never started the server, as in the nothing-listening
            // case.
            if (server != null)
            {
                // Waiting for exit makes sure the process has ended before the next test starts
                // another server on the same port.
                server.Kill();
                server.WaitForExit();
            }
            File.Delete(dataFile);
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
            Environment.SetEnvironmentVariable(Setting, oldUrl);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts stubs/VersionServer on the port with the given list, or its own versions.json for null.
        /// </summary>
        void StartServer(string data)
        {
            // The test assembly runs from tests/Elmebex.Tests/bin/<configuration>/net48.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // From bin/<configuration>/net48, five ".." steps reach the repository root;
            // dir.Parent.Name reuses the same configuration folder, for example Debug.
            string exe = Path.Combine(dir.FullName, "..", "..", "..", "..", "..", "stubs", "VersionServer", "bin", dir.Parent.Name, "net48", "VersionServer.exe");
            string args = "\"" + Path.GetFullPath(exe) + "\" " + Port;
            if (data != null)
            {
                File.WriteAllText(dataFile, data);
                args += " \"" + dataFile + "\"";
            }
            server = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server's first output line, so requests do not race its startup.
            Assert.StartsWith("listening", server.StandardOutput.ReadLine());
        }

        Result Execute()
        {
            string message = null;
            var commandData = new ExternalCommandData(new UIApplication(new Document().Application));
            return new VersionCommand().Execute(commandData, ref message, new ElementSet());
        }

        [Theory]
        [InlineData(null, true)] // its own list: 1.1.0.0 is the newest, though last in the file
        [InlineData("[{\"version\":\"2.0.0.0\",\"releaseDate\":\"2023-01-01\"},{\"version\":\"1.0.0.0\",\"releaseDate\":\"2024-01-01\"}]", false)]
        public void Execute_shows_the_local_version_and_offers_the_link_only_for_a_newer_release(string data, bool offered)
        {
            StartServer(data);

            Assert.Equal(Result.Succeeded, Execute());
            Assert.Contains("Version Number: 1.0.0.0", output.ToString());
            Assert.Equal(offered, output.ToString().Contains("Click here to download the latest version"));
        }

        [Theory]
        [InlineData(null)] // nothing listening on the port
        [InlineData("[]")]
        public void Execute_without_a_release_from_the_server_tells_the_user_and_is_cancelled(string data)
        {
            // With data null no server is started, so the request fails; "[]" gives a list with no
            // release; both expect Cancelled.
            if (data != null)
            {
                StartServer(data);
            }

            Assert.Equal(Result.Cancelled, Execute());
            Assert.Contains("Failed to get the latest version of the plugin from the server.", output.ToString());
        }
    }
}
