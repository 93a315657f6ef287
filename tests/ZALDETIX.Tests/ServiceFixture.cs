using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using ValsaVex.Implementation;
using Xunit;
using static ValsaVex.Implementation.ZALDETIXConsumer;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// The service as the README starts it (stubs/run-service.sh): its own registry, the stand-ins, its console.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const int Port = 15310;
        public static readonly string Root = FindRoot();
        public readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "zaldetix-" + Guid.NewGuid().ToString("N"));
        public string LoggingPath { get { return Path.Combine(RegistryPath, "Logging"); } }
        public string Values { get { return Path.Combine(RegistryPath, "LocalMachine/software/belverex/zaldetix/values.xml"); } }

        private readonly Process _process;
        private readonly List<string> _output = new List<string>();

        public ServiceFixture() : this(null) { }

        internal ServiceFixture(Action<ServiceFixture> prepare)
        {
            Directory.CreateDirectory(RegistryPath);
            if (prepare != null)
                prepare(this);
            var start = new ProcessStartInfo("bash", Path.Combine(Root, "stubs/run-service.sh"))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            start.EnvironmentVariables["ZALDETIX_PORT"] = Port.ToString();
            start.EnvironmentVariables["POLL_DELAY"] = "10";
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) { _output.Add(e.Data); Monitor.PulseAll(_output); } };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) { _output.Add(e.Data); Monitor.PulseAll(_output); } };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitFor("Monitor started for", 60);
        }

        /// <summary>
        /// Type a console command
        /// </summary>
        public void Console(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// A command on the stand-in MPGW's console
        /// </summary>
        public void MPGWConsole(string command)
        {
            using (var fifo = new StreamWriter(new FileStream(Path.Combine(RegistryPath, "mpgw.console"), FileMode.Open, FileAccess.Write)))
                fifo.Write(command + "\n");
        }

        /// <summary>
        /// Output lines from now on
        /// </summary>
        public int Mark { get { lock (_output) return _output.Count; } }

        /// <summary>
        /// Wait for an output line matching the pattern after the mark, return it
        /// </summary>
        public string WaitFor(string pattern, int seconds = 20, int mark = 0)
        {
            var regex = new Regex(pattern);
            var until = DateTime.Now.AddSeconds(seconds);
            lock (_output)
            {
                while (true)
                {
                    var line = _output.Skip(mark).FirstOrDefault(regex.IsMatch);
                    if (line != null)
                        return line;
                    var left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("No line matching " + pattern + " in:\n" + string.Join("\n", _output.Skip(mark)));
                    Monitor.Wait(_output, left);
                }
            }
        }

        /// <summary>
        /// A client logged in to the service through ZALDETIXConsumer, as MainViewModel logs in
        /// </summary>
        public static ZALDETIXConsumer Login(ZALDETIXSessionContext context, string loginName, string loginWord, ZALDETIXSessionState expected = ZALDETIXSessionState.AuthenticationPassed)
        {
            var consumer = new ZALDETIXConsumer();
            var done = new ManualResetEventSlim();
            consumer.SessionStateChanged += state =>
            {
                if (state.SessionState == ZALDETIXSessionState.AuthenticationInformation)
                    consumer.BeginAuthentication(context, "ZALDETIX.Tests", loginName, loginWord, 45);
                else if (state.SessionState != ZALDETIXSessionState.AuthenticationSent)
                    done.Set();
            };
            consumer.Start("127.0.0.1", Port, false);
            Assert.True(done.Wait(20000), "no answer to the login");
            Assert.Equal(expected, consumer.SessionState);
            return consumer;
        }

        /// <summary>
        /// Wait until the condition holds
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "condition not met in time");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stop with quit, return the exit code
        /// </summary>
        public int Quit()
        {
            Console("quit");
            Assert.True(_process.WaitForExit(30000), "service did not stop");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                Quit();
            }
            Directory.Delete(RegistryPath, true);
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ZALDETIX.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
