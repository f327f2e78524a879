/*
 * Runs ServiceStartupFailureRecorder against two writers: a DiagnosticReportStore backed by a
 * throwaway temp folder, and a writer that always throws. The first test checks that a failed
 * start produces exactly one report file. That file must keep the error code, the stage, and the
 * exception type and message, but must drop the password value embedded in the message. The second
 * test checks that a write failure comes back inside the returned record instead of escaping
 * Record.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class ServiceStartupFailureRecorderTests
    {
        [Fact]
        public void FailedServiceStartIsWrittenAsOneSanitizedDiagnosticReport()
        {
            // A fresh GUID-named folder for each run keeps the Directory.GetFiles comparison exact
            // and lets the finally block delete the whole folder without touching other runs.
            string directory = Path.Combine(Path.GetTempPath(), "restore-tests-diagnostics-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Both delegates return fixed values, so the written report does not depend on the
                // time or state of the run.
                var store = new DiagnosticReportStore(directory, () => RestoreSamples.Now, () => 7, new FileSystemDiagnosticReportStorage(false));

                ServiceStartupFailureRecord record = new ServiceStartupFailureRecorder(store).Record(
                    "TALRANO-SERVICE-START", "service-composition", "windows-service",
                    new InvalidOperationException("composition failed; password=hunter2"));

                Assert.True(record.ReportWritten);
                // Comparing against a one-element array proves the store wrote a single file and
                // that ReportPath names that very file.
                Assert.Equal(new[] { record.ReportPath }, Directory.GetFiles(directory));
                string text = File.ReadAllText(record.ReportPath, Encoding.UTF8);
                Assert.Contains("错误代码：TALRANO-SERVICE-START", text);
                Assert.Contains("阶段：service-composition", text);
                Assert.Contains("System.InvalidOperationException: composition failed", text);
                Assert.DoesNotContain("hunter2", text);
            }
            finally
            {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void ReportWriteFailureIsKeptBesideTheDiagnosticInsteadOfThrown()
        {
            var failure = new IOException("disk full");

            ServiceStartupFailureRecord record = new ServiceStartupFailureRecorder(new FailingWriter(failure)).Record(
                "TALRANO-SERVICE-START", "service-composition", "windows-service", new InvalidOperationException("boom"));

            Assert.False(record.ReportWritten);
            // Assert.Same proves the record keeps the exact exception object FailingWriter threw,
            // not a wrapper, and the diagnostic's error code is still available after the failed
            // write.
            Assert.Same(failure, record.ReportWriteFailure);
            Assert.Equal("TALRANO-SERVICE-START", record.Diagnostic.ErrorCode);
        }

        private sealed class FailingWriter : IDiagnosticReportWriter
        {
            private readonly Exception failure;
            internal FailingWriter(Exception failure) { this.failure = failure; }
            public string Write(DiagnosticFailure diagnostic) { throw failure; }
        }
    }
}
