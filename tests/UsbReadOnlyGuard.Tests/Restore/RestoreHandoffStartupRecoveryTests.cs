/*
 * Tests the start-up path that looks for interrupted handoffs in the reports folder and relaunches
 * the helper in recovery mode. Discovery sees only what the Listing double returns. The launcher
 * records each start as the executable path and token joined by a bar. A plain manifest or a
 * report file does not trigger recovery, but a .processing manifest does. Relaunching must create
 * the journal and leave the .processing file in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class RestoreHandoffStartupRecoveryTests
    {
        private readonly RestoreManifestFiles files = new RestoreManifestFiles();
        private readonly TestMarkers markers = new TestMarkers();
        private readonly RestoreProtocolMemory protocol = new RestoreProtocolMemory();
        private readonly Listing listing = new Listing();
        private readonly Launcher launcher = new Launcher();

        private RestoreHandoffStartupRecovery Recovery()
        {
            return new RestoreHandoffStartupRecovery(
                new RestoreHandoffProcessingDiscovery(RestoreSamples.ReportsRoot, listing),
                new RestoreHandoffManifestClaimer(new TestGate(), files, files),
                new RestoreCompletionAuthority(markers, new TestGate()),
                protocol,
                RestoreSamples.PathGuard(),
                protocol, protocol, protocol, launcher, new TestClock(RestoreSamples.Now));
        }

        [Fact]
        public void NothingIsLaunchedWithoutAnInterruptedManifest()
        {
            // An unclaimed manifest and a report file are both listed, and neither counts as
            // interrupted.
            listing.Files.Add(RestoreSamples.ManifestPath(RestoreSamples.Token));
            listing.Files.Add(Path.Combine(RestoreSamples.ReportsRoot, "full-restore-report-0123456789abcdef0123456789abcdef.json"));

            Assert.Equal(RestoreHandoffStartupRecoveryOutcome.None, Recovery().TryLaunch(null));
            Assert.Empty(launcher.Started);
        }

        [WindowsFoldersFact]
        public void OneInterruptedManifestRelaunchesItsHelperInRecoveryMode()
        {
            string processing = RestoreSamples.ManifestPath(RestoreSamples.Token) + ".processing";
            listing.Files.Add(processing);
            // The claimed copy is five hours old, and recovery still relaunches for it.
            files.Add(processing, RestoreSamples.Manifest(RestoreSamples.Now.AddHours(-5)));
            markers.Current = RestoreSamples.Marker(FullRestoreCompletionStatus.Partial);

            Assert.Equal(RestoreHandoffStartupRecoveryOutcome.Launched, Recovery().TryLaunch(null));

            // HelperPath does not depend on the creation time, so a manifest built at Now yields
            // the expected executable path.
            Assert.Equal(new[] { RestoreSamples.Manifest(RestoreSamples.Now).HelperPath + "|" + RestoreSamples.Token }, launcher.Started);
            Assert.NotNull(protocol.Journal);
            Assert.True(files.Exists(processing));
        }

        private sealed class Listing : IRestoreHandoffProcessingDirectory
        {
            internal readonly List<string> Files = new List<string>();
            /// <summary>
            /// Returns the seeded list whatever root is asked for.
            /// </summary>
            public string[] GetTopLevelFiles(string root) { return Files.ToArray(); }
        }

        private sealed class Launcher : IRestoreHandoffRecoveryProcessLauncher
        {
            internal readonly List<string> Started = new List<string>();
            public void StartRecovery(string executablePath, string token) { Started.Add(executablePath + "|" + token); }
        }
    }
}
