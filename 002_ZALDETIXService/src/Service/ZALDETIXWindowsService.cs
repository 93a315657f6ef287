/*
 * Hosts the service either under the Service Control Manager or from a console, and runs all work
 * on one long-running task. That task starts file logging, the endpoint dispatcher, the
 * aggregators and the connection, then polls a stop event every ten seconds and asks the
 * connection to begin a new monitor start every four hours. OnStop sets the event and waits
 * briefly; the task then stops the components, closing file logging last so their shutdown traces
 * are still written.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security;
using System.Threading.Tasks;
using System.Threading;

using ZALDETIX.ClientEndpoint;

using ZALDETIX.UCMA;
using ZALDETIX.MPGW;

namespace ZALDETIX
{
    public class ZALDETIXWindowsService : ServiceBase
    {
        private bool _consoleStartup;
        private readonly ManualResetEventSlim _stopHandle;
        private Task _serviceTask;
        private IContainer components;

        /// <summary>
        /// Static, so FileLogging can write to the same event log; it is set in the constructor.
        /// </summary>
        public static EventLog Log;

        private void ToEventLog(EventLogEntryType type, string text)
        {
            try
            {
                Log.WriteEntry("ZALDETIXService:" + text, type);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Starts four hours after construction, so the first monitor restart comes four hours
        /// later, not right after startup.
        /// </summary>
        private DateTime _nextBeginMonitorStart = DateTime.Now + TimeSpan.FromHours(4);

        public ZALDETIXWindowsService()
        {
            InitializeComponent();
            Log = EventLog;

            _stopHandle = new ManualResetEventSlim(false);
        }

        public void StartupFailed(string errorMessage)
        {
            ToEventLog(EventLogEntryType.Error, errorMessage);
        }

        public void StartConsole(string[] args)
        {
            _consoleStartup = true;
            // The flag changes only how ThreadRunner ends: it exits the process instead of calling
            // Stop.
            OnStart(args);
        }

        public void StopConsole()
        {
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            // OnStart returns at once, and the startup of the components happens on this task.
            _serviceTask = new Task(ThreadRunner, TaskCreationOptions.LongRunning);
            _serviceTask.Start();
        }

        protected override void OnStop()
        {
            // Stop() of the worker after this stop has ended it
            if (_stopHandle.IsSet)
                return;
            FileLogging.Log.ToTrace(TraceLevel.Warning, "Stopping service");
            _stopHandle.Set();
            try
            {
                if (_serviceTask != null)
                {
                    // If the worker does not finish within ten seconds, OnStop returns anyway. A
                    // faulted task makes Wait throw, and that error is logged below.
                    _serviceTask.Wait(TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception ex)
            {
                ToEventLog(EventLogEntryType.Error, "OnStop - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                FileLogging.Log.ToTrace(TraceLevel.Error, "OnStop - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        private void ThreadRunner()
        {
            FileLogging.Log.Start();

            ZALDETIXEndpointDispatch.Factory.TraceLevel = TraceLevel.Verbose;
            ZALDETIXEndpointDispatch.Factory.Start(RegistrySettings.Values.ZALDETIXEndpointPort);

            MPGWAggregator.Factory.TraceLevel = TraceLevel.Verbose;
            MPGWAggregator.Factory.Start();

            LyncAggregator.Factory.TraceLevel = TraceLevel.Verbose;
            // Lync is always initialized but only started when enabled in the registry settings.
            LyncAggregator.Factory.Initialization(RegistrySettings.Values.LyncPort, RegistrySettings.Values.LyncGruu);

            if (RegistrySettings.Values.LyncEnabled)
            {
                LyncAggregator.Factory.Start();
            }

            MPGWConnection.Factory.TraceLevel = TraceLevel.Verbose;
            MPGWConnection.Factory.Initialization(new ConnectionStringBuilder(RegistrySettings.Values.MPGWSettings));
            MPGWConnection.Factory.Start();

            // Wait returns true as soon as OnStop sets the handle, so shutdown begins within ten
            // seconds at most.
            while (!_stopHandle.Wait(TimeSpan.FromSeconds(10)))
            {
                if (DateTime.Now > _nextBeginMonitorStart)
                {
                    MPGWConnection.Factory.NextBeginMonitorStart();
                    _nextBeginMonitorStart = DateTime.Now + TimeSpan.FromHours(4);
                }
                Thread.Sleep(0);
            }

            MPGWAggregator.Factory.Stop();
            LyncAggregator.Factory.Stop();
            MPGWConnection.Factory.Stop();
            ZALDETIXEndpointDispatch.Factory.Stop();
            // FileLogging stops last so trace events raised while the other components stop are
            // still queued and written.
            FileLogging.Log.Stop();

            if (_consoleStartup)
            {
                // In console mode the process ends here with this exit code.
                Environment.Exit(666);
            }
            else
            {
                // In service mode this reports the stop to the Service Control Manager. The OnStop
                // this causes returns at once because the handle is already set.
                Stop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "ZALDETIXService";
        }
    }
}
