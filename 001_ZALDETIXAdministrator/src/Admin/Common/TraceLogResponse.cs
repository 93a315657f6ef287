/*
 * Carries one trace entry with its level, source and message, stamped with the local time at which
 * it was created.
 */
using System;
using System.Diagnostics;

namespace ValsaVex.Common
{
    public class TraceLogResponse
    {
        public TraceLogResponse(TraceLevel level, String source, String message)
        {
            // Uses local time, not UTC, and only Timestamp can be replaced afterwards.
            this.Timestamp = DateTime.Now;
            this.Level = level;
            this.Source = source;
            this.Message = message;
        }

        public DateTime Timestamp { get; set; }
        public TraceLevel Level { get; private set; }
        public string Source { get; private set; }
        public string Message { get; private set; }
    }
}
