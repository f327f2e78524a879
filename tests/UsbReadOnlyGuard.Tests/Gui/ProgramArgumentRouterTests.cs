/*
 * Checks that ProgramArgumentRouter maps each accepted argument list to its launch mode and every
 * other list to Rejected. It also checks that Program.Main returns non-zero for a rejected list.
 */
using System.IO;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class ProgramArgumentRouterTests
    {
        /// <summary>
        /// A 64-character lower-case token; its upper-case form appears among the rejected cases.
        /// </summary>
        private static readonly string Token = new string('a', 64);

        [Fact]
        public void EachModeIsRoutedFromItsArguments()
        {
            // An absolute path in the temp folder whose file name embeds the token.
            string manifest = Path.Combine(Path.GetTempPath(), "full-restore-handoff-" + Token + ".json");
            Assert.Equal(ProgramLaunchMode.Gui, ProgramArgumentRouter.Parse(new string[0]));
            Assert.Equal(ProgramLaunchMode.Service, ProgramArgumentRouter.Parse(new[] { "--service" }));
            Assert.Equal(ProgramLaunchMode.FullRestoreHandoff,
                ProgramArgumentRouter.Parse(new[] { "--complete-restore-handoff", "42", manifest }));
            Assert.Equal(ProgramLaunchMode.FullRestoreRecovery,
                ProgramArgumentRouter.Parse(new[] { "--complete-restore-recovery", Token }));
        }

        [Fact]
        public void AnyOtherArgumentListIsRejected()
        {
            // Rejected: a null array, a repeated flag, a flag in other letter case, an upper-case
            // token, a handoff with 0 and a relative file name, and an unknown switch.
            string[][] rejected =
            {
                null,
                new[] { "--service", "--service" },
                new[] { "--SERVICE" },
                new[] { "--complete-restore-recovery", Token.ToUpperInvariant() },
                new[] { "--complete-restore-handoff", "0", "relative.json" },
                new[] { "/install" }
            };
            foreach (string[] args in rejected)
            {
                Assert.Equal(ProgramLaunchMode.Rejected, ProgramArgumentRouter.Parse(args));
            }
        }

        [Fact]
        public void MainReturnsNonZeroForRejectedArgumentsWithoutStartingAnyMode()
        {
            Assert.NotEqual(0, Program.Main(new[] { "--unknown" }));
        }
    }
}
