/*
 * Pins down the command-line grammar for the helper's two modes. Handoff takes the operation, a
 * positive parent process id and a manifest path whose file name carries the token. Recovery takes
 * the operation and exactly one lower-case hex token. Every rejected input leaves the out value
 * null.
 */
using System.IO;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class RestoreArgumentsTests
    {
        [Fact]
        public void HandoffArgumentsBindTheParentAndTheTokenOfTheManifestName()
        {
            string path = RestoreSamples.ManifestPath(RestoreSamples.Token);
            RestoreHandoffArguments parsed;

            Assert.True(RestoreHandoffArguments.TryParse(new[] { "--complete-restore-handoff", "4242", path }, out parsed));
            Assert.Equal(4242, parsed.ParentProcessId);
            Assert.Equal(path, parsed.SignedManifestPath);
            // The token is read from the manifest file name, not passed as a separate argument.
            Assert.Equal(RestoreSamples.Token, parsed.Token);
        }

        [Fact]
        public void MalformedHandoffArgumentsAreRejected()
        {
            string name = "full-restore-handoff-" + RestoreSamples.Token + ".json";
            string path = RestoreSamples.ManifestPath(RestoreSamples.Token);
            // Rejected in turn: the wrong operation, a signed id, id zero, a bare file name with
            // no directory, an upper-case token, and a path that reaches the reports folder
            // through a .. segment.
            string[][] rejected =
            {
                new[] { "--complete-restore-recovery", "4242", path },
                new[] { "--complete-restore-handoff", "+4242", path },
                new[] { "--complete-restore-handoff", "0", path },
                new[] { "--complete-restore-handoff", "4242", name },
                new[] { "--complete-restore-handoff", "4242", RestoreSamples.ManifestPath(RestoreSamples.Token.ToUpperInvariant()) },
                new[] { "--complete-restore-handoff", "4242", Path.Combine(RestoreSamples.ReportsRoot, "..", "Reports", name) }
            };
            foreach (string[] args in rejected)
            {
                RestoreHandoffArguments parsed;
                Assert.False(RestoreHandoffArguments.TryParse(args, out parsed));
                Assert.Null(parsed);
            }
        }

        [Fact]
        public void RecoveryArgumentsAcceptOnlyTheOperationAndOneLowerHexToken()
        {
            RestoreHandoffRecoveryArguments parsed;
            Assert.True(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token }, out parsed));
            Assert.Equal(RestoreSamples.Token, parsed.Token);

            // An upper-cased token, a token one character short, and a trailing extra argument all
            // fail.
            Assert.False(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token.ToUpperInvariant() }, out parsed));
            Assert.False(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token.Substring(1) }, out parsed));
            Assert.False(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token, "extra" }, out parsed));
            Assert.Null(parsed);
        }
    }
}
