using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// The service's host jobs (S10, S11, S1 quit): instances of their own beside the shared one (own registry and port,
    /// Lync off, no MPGW: its connection is Broken, which these jobs do not need)
    /// </summary>
    public class HostTests
    {
        private static readonly string Exe = Path.Combine(ServiceFixture.Root, "002_ZALDETIXService/bin/Debug/net48/ZALDETIXService.exe");

        [Fact]
        public void MonoService_StartsTheService_AndItsStopEndsIt()
        {
            var dir = Registry(15320);
            var lockFile = Path.Combine(dir, "lock");
            Run("mono-service", "-d:" + dir + " -l:" + lockFile + " " + Exe, dir).WaitForExit(30000);
            try
            {
                ServiceFixture.Until(() => Greeting(15320).Contains("<AuthenticationInformation>"), 30);
                var pid = File.ReadAllText(lockFile).Trim();
                Run("kill", "-TERM " + pid, dir).WaitForExit(10000);
                ServiceFixture.Until(() => !Alive(pid), 30);
                Assert.Equal("", Greeting(15320));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FileLogging_WritesTodaysFile_DeletesOnesOlderThan14Days_AndQuitEndsTheProgram()
        {
            var dir = Registry(15321);
            var logging = Path.Combine(dir, "Logging");
            Func<int, string> file = days => Path.Combine(logging, DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd") + ".Belverex.ZALDETIX.txt");
            File.WriteAllText(file(15), "old\n");
            File.WriteAllText(file(13), "recent\n");
            var service = Run("mono", Exe + " -d", dir);
            try
            {
                ServiceFixture.Until(() => Read(file(0)).Contains("MPGWConn\tStart MPGW Connection"), 30);
                var today = Read(file(0));
                Assert.Contains("ZALDETIXEndpointDispatch\tStartup at 0.0.0.0:15321", today);
                Assert.Contains("MPGWAgg\tStart MPGW Aggregator", today);
                Assert.Contains("LyncAgg\tLync Aggregator Initialization", today);
                Assert.False(File.Exists(file(15)));
                Assert.True(File.Exists(file(13)));

                service.StandardInput.WriteLine("quit");
                Assert.True(service.WaitForExit(30000), "quit did not end the program");
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A registry of its own with the endpoint port and LoggingPath under it
        /// </summary>
        private static string Registry(int port)
        {
            var dir = Path.Combine(Path.GetTempPath(), "zaldetix-host-" + Guid.NewGuid().ToString("N"));
            var values = Path.Combine(dir, "LocalMachine/software/belverex/zaldetix/values.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(values));
            Directory.CreateDirectory(Path.Combine(dir, "Logging"));
            File.WriteAllText(values, "<values>\n" +
                "<value name=\"ZALDETIXEndpointPort\" type=\"int\">" + port + "</value>\n" +
                "<value name=\"LoggingPath\" type=\"string\">" + Path.Combine(dir, "Logging") + "</value>\n" +
                "<value name=\"StatusplanUrl\" type=\"string\">http://127.0.0.1:9/MPGateway/services/</value>\n" +
                "<value name=\"LyncEnabled\" type=\"int\">0</value>\n</values>\n");
            return dir;
        }

        private static Process Run(string program, string arguments, string registry)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// What the endpoint sends first, "" when nothing listens
        /// </summary>
        internal static string Greeting(int port)
        {
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    var buffer = new byte[4096];
                    return Encoding.UTF8.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length));
                }
            }
            catch (SocketException)
            {
                return "";
            }
        }

        /// <summary>
        /// The process is there and not a zombie
        /// </summary>
        private static bool Alive(string pid)
        {
            var stat = Read("/proc/" + pid + "/stat");
            return stat != "" && !stat.Contains(") Z ");
        }

        private static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return "";
            }
        }
    }
}
