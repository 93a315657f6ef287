// Stand-in for the UCMA (Lync) signaling exceptions that ZALDETIXService's LyncUserEndpoint catches.
// None derives from another, so the callers' catch order compiles.
using System;

namespace Microsoft.Rtc.Signaling
{
    public class TlsFailureException : Exception
    {
        internal TlsFailureException(string message, string failureReason) : base(message) { FailureReason = failureReason; }
        public string FailureReason { get; }
    }

    public class OperationFailureException : Exception
    {
        internal OperationFailureException(string message, string failureReason, Exception inner) : base(message, inner) { FailureReason = failureReason; }
        public string FailureReason { get; }
    }

    public class RegisterException : Exception
    {
        internal RegisterException(string message, string deregisterReason, string diagnosticInformation) : base(message)
        {
            DeregisterReason = deregisterReason;
            DiagnosticInformation = diagnosticInformation;
        }
        public string DeregisterReason { get; }
        public string DiagnosticInformation { get; }
    }
}
