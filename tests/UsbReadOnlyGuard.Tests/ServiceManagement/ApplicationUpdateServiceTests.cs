/*
 * Tests ApplicationUpdateService against a fake release client. Check reports an update only when
 * the manifest's file version is newer than the installed one. A manifest that breaks any format
 * or origin rule makes both Check and Download throw InvalidDataException, and no download is
 * started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class ApplicationUpdateServiceTests
    {
        /// <summary>
        /// Builds a manifest that passes every rule, so each tamper step that changes one field
        /// makes that field the only cause of the rejection.
        /// </summary>
        internal static ApplicationReleaseManifest Manifest(string fileVersion = "0.9.30.0")
        {
            return new ApplicationReleaseManifest
            {
                SchemaVersion = 1,
                ProductId = "usb",
                DisplayVersion = "0.9.30 Beta",
                FileVersion = fileVersion,
                PublishedUtc = "2026-07-01T08:00:00Z",
                DownloadUrl = "https://updates.example/usb/downloads/guard-0.9.30.exe",
                Sha256 = SmRecords.PublishedSha256,
                SizeBytes = 1024,
                ReleaseNotes = new List<string> { "修复问题" }
            };
        }

        [Fact]
        public void CheckReportsANewerOfficialRelease()
        {
            TestReleaseClient client = new TestReleaseClient { Manifest = Manifest() };
            ApplicationUpdateService service = new ApplicationUpdateService(client, "0.9.29.0");
            Assert.True(service.Check().UpdateAvailable);
            client.Manifest = Manifest("0.9.29.0");
            Assert.False(service.Check().UpdateAvailable);
        }

        [Fact]
        public void RejectedManifestIsNeitherOfferedNorDownloaded()
        {
            TestReleaseClient client = new TestReleaseClient();
            ApplicationUpdateService service = new ApplicationUpdateService(client, "0.9.29.0");
            // Each change breaks one rule: a plain http scheme, a host that only extends the
            // expected name, a different path, another product, a schema version other than 1, a
            // three-part file version, a timestamp with a non-zero offset, an uppercase hash, a
            // zero size and empty release notes.
            Action<ApplicationReleaseManifest>[] tamper =
            {
                m => m.DownloadUrl = "http://updates.example/usb/downloads/guard-0.9.30.exe",
                m => m.DownloadUrl = "https://updates.example.evil/usb/downloads/guard-0.9.30.exe",
                m => m.DownloadUrl = "https://updates.example/other/guard-0.9.30.exe",
                m => m.ProductId = "other",
                m => m.SchemaVersion = 2,
                m => m.FileVersion = "0.9.30",
                m => m.PublishedUtc = "2026-07-01T08:00:00+08:00",
                m => m.Sha256 = SmRecords.PublishedSha256.ToUpperInvariant(),
                m => m.SizeBytes = 0,
                m => m.ReleaseNotes = new List<string>()
            };
            foreach (Action<ApplicationReleaseManifest> change in tamper)
            {
                ApplicationReleaseManifest manifest = Manifest();
                change(manifest);
                client.Manifest = manifest;
                Assert.Throws<InvalidDataException>(() => service.Check());
                // Download validates the manifest it is given itself, so a tampered manifest is
                // refused even when it never passed through Check.
                Assert.Throws<InvalidDataException>(() => service.Download(manifest, Path.GetTempPath()));
            }
            client.Manifest = null;
            Assert.Throws<InvalidDataException>(() => service.Check());
            // A missing manifest is rejected too, and the zero count shows no rejected case
            // reached the client's download.
            Assert.Equal(0, client.Downloads);
        }
    }
}
