/*
 * Queues trace messages from the service's endpoints, aggregators and connections and writes them
 * to a daily text file from one background task, keeping only about two weeks of such files. Start
 * creates the queue and consumer task and then subscribes the same handler to six TraceLog events,
 * and Stop undoes this in reverse so that no event is enqueued after the queue is closed.
 * Producers only call Add, and the single consumer does both the writing and the daily cleanup, so
 * file access stays on that one task. Messages that reach the level set in TraceLevel are also
 * echoed to the console.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZALDETIX
{
    public class FileLogging
    {
        /// <summary>
        /// Suffix of every log file; the full name puts the current date in yyyy-MM-dd form in
        /// front of it, and cleanup finds old files by this suffix.
        /// </summary>
        public const string FileLogName = ".Belverex.ZALDETIX.txt";
        private BlockingCollection<Tuple<TraceLevel, string, string>> _fileLoggingQueue;
        private Task _fileLoggingTask;
        /// <summary>
        /// Static, so line numbers keep rising across Stop and Start and are shared by every
        /// instance.
        /// </summary>
        private static long _lineCount;
        /// <summary>
        /// Holds the date of the last cleanup; once Start resets it to MinValue, the first
        /// RollTraceLog call runs.
        /// </summary>
        private DateTime _startupDateTime = DateTime.Now;
        private readonly int _processId = Process.GetCurrentProcess().Id;

        public static readonly FileLogging Log = new FileLogging();

        private FileLogging()
        {
            TraceLevel = TraceLevel.Verbose;
        }

        public TraceLevel TraceLevel { get; set; }

        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            // With TraceLevel values Off, Error, Warning, Info and Verbose in rising order, a
            // message prints when its level is at or below the set level; Verbose prints every
            // message.
            if (TraceLevel == TraceLevel.Off)
            {
                return;
            }

            if (TraceLevel >= infoLevel)
            {
                Console.WriteLine("FileLogging:" + message);
            }
        }

        private void ToEventLog(EventLogEntryType type, string text)
        {
            try
            {
                // Without an override, ToString yields the type's full name, so entries are
                // prefixed with it. A failure here, such as a missing event log, is swallowed so
                // logging problems never reach the caller.
                ZALDETIXWindowsService.Log.WriteEntry(ToString() + ":" + text, type);
            }
            catch
            {
                // ignore
            }
        }

        public void Start()
        {
            // A second Start while running does nothing.
            if (_fileLoggingTask != null)
            {
                return;
            }
            ToTrace(TraceLevel.Warning, "Start FileLogging");
            _startupDateTime = DateTime.MinValue;
            _fileLoggingQueue = new BlockingCollection<Tuple<TraceLevel, string, string>>();
            _fileLoggingTask = new Task(ProcessFileLoggingQueue, TaskCreationOptions.LongRunning);
            _fileLoggingTask.Start();

            ClientEndpoint.ZALDETIXEndpointDispatch.Factory.TraceLog += Program_TraceLog;
            ClientEndpoint.ZALDETIXEndpoint.TraceLog += Program_TraceLog;
            UCMA.LyncAggregator.Factory.TraceLog += Program_TraceLog;
            UCMA.LyncUserEndpoint.TraceLog += Program_TraceLog;
            MPGW.MPGWAggregator.Factory.TraceLog += Program_TraceLog;
            MPGW.MPGWConnection.Factory.TraceLog += Program_TraceLog;
        }

        public void Stop()
        {
            if (_fileLoggingTask == null)
            {
                return;
            }
            ToTrace(TraceLevel.Warning, "Stop FileLogging");
            ClientEndpoint.ZALDETIXEndpointDispatch.Factory.TraceLog -= Program_TraceLog;
            ClientEndpoint.ZALDETIXEndpoint.TraceLog -= Program_TraceLog;
            UCMA.LyncAggregator.Factory.TraceLog -= Program_TraceLog;
            UCMA.LyncUserEndpoint.TraceLog -= Program_TraceLog;
            MPGW.MPGWAggregator.Factory.TraceLog -= Program_TraceLog;
            MPGW.MPGWConnection.Factory.TraceLog -= Program_TraceLog;

            // Handlers are removed first so no new events arrive; CompleteAdding then lets the
            // consumer drain the items still queued and leave its loop. The wait is capped at five
            // minutes.
            _fileLoggingQueue.CompleteAdding();
            if (_fileLoggingTask != null)
            {
                _fileLoggingTask.Wait(TimeSpan.FromMinutes(5));
            }
            _fileLoggingTask = null;
        }

        public void ProgramTraceLog(TraceLevel infoLevel, string source, string message)
        {
            // Public entry for other callers: it is skipped before Start and after Stop instead of
            // reaching a null or closed queue.
            if (_fileLoggingQueue != null && !_fileLoggingQueue.IsAddingCompleted)
            {
                Program_TraceLog(infoLevel, source, message);
            }
        }

        private void Program_TraceLog(TraceLevel infoLevel, string source, string message)
        {
            try
            {
                _fileLoggingQueue.Add(new Tuple<TraceLevel, string, string>(infoLevel, source, message));
            }
            catch (InvalidOperationException)
            {
                // Stop has completed the queue meanwhile
            }
        }

        private void ProcessFileLoggingQueue()
        {
            // Cleanup runs once before the first message and again after each write, so a date
            // change during the run is noticed on the next message.
            RollTraceLog();
            foreach (var value in _fileLoggingQueue.GetConsumingEnumerable())
            {
                WriteTraceLog(value.Item1, value.Item2, value.Item3);
                RollTraceLog();
            }
        }

        private void RollTraceLog()
        {
            // Cleanup runs at most once per day. If the logging directory is missing, the return
            // below leaves the date unchanged, so the next message tries again.
            if (_startupDateTime.Date == DateTime.Today)
            {
                return;
            }

            string path = RegistrySettings.Values.LoggingPath;
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                _startupDateTime = DateTime.Now;
                // Files dated before this cutoff are deleted: with today as day 0, a file from day
                // -15 goes, while one from exactly day -14 is kept because the test is strict.
                var logFileToKeep = _startupDateTime.Date - TimeSpan.FromDays(14);
                // Only names whose first ten characters look like yyyy-MM-dd are considered. Both
                // queries are lazy and run inside the foreach below.
                var existingLogFiles = (from filterFile in Directory.EnumerateFiles(path, string.Format("*{0}", FileLogName))
                                        select new { filterFile, fileDatePart = Path.GetFileName(filterFile).Substring(0, 10) }
                                       into t
                                        where Regex.IsMatch(t.fileDatePart, @"^\d{4}-\d{2}-\d{2}", RegexOptions.Singleline)
                                        select t.filterFile);

                // A name that fits the pattern but is not a real date makes ParseExact throw. The
                // outer catch then ends this pass, and since the date was already updated, the
                // next pass is the next day.
                var deleteLogFiles = (from file in existingLogFiles
                                      select new { file, fileDatePart = Path.GetFileName(file).Substring(0, 10) }
                                         into t
                                      select new { t, fileDate = DateTime.ParseExact(t.fileDatePart, "yyyy-MM-dd", CultureInfo.InvariantCulture) }
                                         into t
                                      where t.fileDate < logFileToKeep
                                      select new { fileName = t.t.file, t.fileDate });
                int deleteCount = 0;
                foreach (var file in deleteLogFiles)
                {
                    // A file that cannot be deleted, for example while open, is skipped and not
                    // counted.
                    try
                    {
                        File.Delete(file.fileName);
                        deleteCount++;
                    }
                    catch
                    {
                        // ignore
                    }
                }
                if (deleteCount > 0)
                {
                    ToTrace(TraceLevel.Info, "Roll TraceLog - Delete " + deleteCount + " files");
                    ToEventLog(EventLogEntryType.Information, "Roll TraceLog - Delete " + deleteCount + " files");
                }
            }
            catch (Exception exception)
            {
                ToTrace(TraceLevel.Error, "RollTraceLog - Type:" + exception.GetType() + ", Exception:" + exception.Message);
                ToEventLog(EventLogEntryType.Error, "RollTraceLog - Type:" + exception.GetType() + ", Exception:" + exception.Message);
            }
        }

        private void WriteTraceLog(TraceLevel infoLevel, string source, string message)
        {
            try
            {
                // The directory is created here, so the first write also makes RollTraceLog able
                // to work on later calls.
                if (!Directory.Exists(RegistrySettings.Values.LoggingPath))
                {
                    Directory.CreateDirectory(RegistrySettings.Values.LoggingPath);
                }

                string path = RegistrySettings.Values.LoggingPath;
                // The file name uses the date at write time, not at cleanup time, so writing moves
                // to a new file at midnight without any separate step.
                string file = string.Format("{0}{1}", DateTime.Now.ToString("yyyy-MM-dd"), FileLogName);
                string filename = Path.Combine(path, file);
                File.AppendAllText(filename, string.Format("{0}{1}\t{2}\t{3}{4}", BaseMessage(), infoLevel, source, message, Environment.NewLine));
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "WriteTraceLog - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                ToEventLog(EventLogEntryType.Error, "WriteTraceLog - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        private static long MakeLineCount()
        {
            // Interlocked keeps numbers unique even though the counter is static.
            return Interlocked.Increment(ref _lineCount);
        }

        private static string TimeStamp()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        private string BaseMessage()
        {
            return string.Format("{0:0000000000}\t{1}\t[{2}]\t", MakeLineCount(), TimeStamp(), _processId);
        }
    }
}
