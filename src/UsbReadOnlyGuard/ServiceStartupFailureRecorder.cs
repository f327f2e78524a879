/*
 * Turns a service startup exception into a diagnostic, attempts to write a report for it, and
 * returns a record holding the diagnostic plus either the report path or the write failure. Apart
 * from critical exceptions, a failed write is stored in the record instead of being thrown.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal sealed class ServiceStartupFailureRecord
    {
        internal ServiceStartupFailureRecord(DiagnosticFailure diagnostic, string reportPath, Exception reportWriteFailure)
        {
            if (diagnostic == null) throw new ArgumentNullException("diagnostic");
            Diagnostic = diagnostic;
            ReportPath = reportPath ?? string.Empty;
            ReportWriteFailure = reportWriteFailure;
        }

        internal DiagnosticFailure Diagnostic { get; private set; }
        internal string ReportPath { get; private set; }
        internal Exception ReportWriteFailure { get; private set; }
        /// <summary>
        /// True only when no write failure was captured and a non-blank path came back.
        /// </summary>
        internal bool ReportWritten { get { return ReportWriteFailure == null && !string.IsNullOrWhiteSpace(ReportPath); } }
    }

    internal sealed class ServiceStartupFailureRecorder
    {
        private readonly IDiagnosticReportWriter writer;

        internal ServiceStartupFailureRecorder(IDiagnosticReportWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            this.writer = writer;
        }

        /// <summary>
        /// A writer that returns a blank path is treated as a failed write: the
        /// InvalidOperationException is thrown and caught locally, so it lands in
        /// ReportWriteFailure.
        /// </summary>
        internal ServiceStartupFailureRecord Record(string errorCode, string stage, string target, Exception exception)
        {
            DiagnosticFailure diagnostic = DiagnosticFailure.FromException(errorCode, stage, target, exception, null);
            string reportPath = string.Empty;
            Exception reportWriteFailure = null;
            try
            {
                reportPath = writer.Write(diagnostic);
                if (string.IsNullOrWhiteSpace(reportPath))
                    throw new InvalidOperationException("The service startup diagnostic writer returned an empty report path.");
            }
            catch (Exception writeException)
            {
                // Only out-of-memory and stack-overflow exceptions propagate; every other write
                // error is kept in the record.
                if (IsCritical(writeException)) throw;
                reportWriteFailure = writeException;
            }
            return new ServiceStartupFailureRecord(diagnostic, reportPath, reportWriteFailure);
        }

        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }
    }
}
