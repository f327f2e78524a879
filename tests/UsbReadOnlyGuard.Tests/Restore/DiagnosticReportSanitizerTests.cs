/*
 * Checks that the diagnostic sanitizer masks credential values written as key=value, as a quoted
 * JSON property and as a Bearer Authorization header. Error-code lines must pass through
 * unchanged, and null must become an empty string.
 */
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class DiagnosticReportSanitizerTests
    {
        [Fact]
        public void CredentialsAreHiddenAndOrdinaryDiagnosticTextIsKept()
        {
            // The last segment uses full-width separators, and the assertion expects it back as
            // exactly the same substring.
            string text = "password=hunter2; \"client_secret\": \"s3cr3t\"\r\nAuthorization: Bearer abc.DEF-123\r\n错误代码：TALRANO-FULL-RESTORE-HANDOFF｜目标：install-root｜ABC1234";

            string safe = DiagnosticReportSanitizer.Sanitize(text);

            Assert.DoesNotContain("hunter2", safe);
            Assert.DoesNotContain("s3cr3t", safe);
            Assert.DoesNotContain("abc.DEF-123", safe);
            Assert.Contains("password=[已隐藏]", safe);
            Assert.Contains("错误代码：TALRANO-FULL-RESTORE-HANDOFF｜目标：install-root｜ABC1234", safe);
            Assert.Equal(string.Empty, DiagnosticReportSanitizer.Sanitize(null));
        }
    }
}
