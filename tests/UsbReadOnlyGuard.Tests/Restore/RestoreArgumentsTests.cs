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
            Assert.Equal(RestoreSamples.Token, parsed.Token);
        }

        [Theory]
        [InlineData("--complete-restore-recovery", "4242", null)]
        [InlineData("--complete-restore-handoff", "+4242", null)]
        [InlineData("--complete-restore-handoff", "0", null)]
        [InlineData("--complete-restore-handoff", "4242", "relative")]
        [InlineData("--complete-restore-handoff", "4242", "upper")]
        [InlineData("--complete-restore-handoff", "4242", "dotdot")]
        public void MalformedHandoffArgumentsAreRejected(string operation, string processId, string pathKind)
        {
            string name = "full-restore-handoff-" + RestoreSamples.Token + ".json";
            string path = pathKind == "relative" ? name
                : pathKind == "upper" ? RestoreSamples.ManifestPath(RestoreSamples.Token.ToUpperInvariant())
                : pathKind == "dotdot" ? Path.Combine(RestoreSamples.ReportsRoot, "..", "Reports", name)
                : RestoreSamples.ManifestPath(RestoreSamples.Token);
            RestoreHandoffArguments parsed;

            Assert.False(RestoreHandoffArguments.TryParse(new[] { operation, processId, path }, out parsed));
            Assert.Null(parsed);
        }

        [Fact]
        public void RecoveryArgumentsAcceptOnlyTheOperationAndOneLowerHexToken()
        {
            RestoreHandoffRecoveryArguments parsed;
            Assert.True(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token }, out parsed));
            Assert.Equal(RestoreSamples.Token, parsed.Token);

            Assert.False(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token.ToUpperInvariant() }, out parsed));
            Assert.False(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token.Substring(1) }, out parsed));
            Assert.False(RestoreHandoffRecoveryArguments.TryParse(new[] { "--complete-restore-recovery", RestoreSamples.Token, "extra" }, out parsed));
            Assert.Null(parsed);
        }
    }
}
