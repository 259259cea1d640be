/*
 * Diagnostic exception whose constructors only pass a message, and optionally an inner exception,
 * to ApplicationException; ProgressIndicator logs it for steps below 1E-7.
 */
using System;

namespace JetBrains.Application.Progress
{
    /// <summary>
    /// Applied for diagnosic purposes.
    /// </summary>
    public class ProgressDiagnosticException : ApplicationException
    {
        public ProgressDiagnosticException(string message)
            : base(message)
        {
        }

        public ProgressDiagnosticException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
