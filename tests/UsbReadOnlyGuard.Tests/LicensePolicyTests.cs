/*
 * Checks that LicensePolicy.Evaluate refuses a clock set back past the tolerance and state it
 * cannot use. It also checks that BlindLicenseCodeBuffer answers None to every pushed character
 * and accepts none of the listed inputs as complete.
 */
using System;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class LicensePolicyTests
    {
        /// <summary>
        /// Builds state at the current schema version with the given grant and last trusted time.
        /// </summary>
        private static LicenseState State(LicenseGrant grant, DateTime lastTrustedUtc)
        {
            return new LicenseState
            {
                SchemaVersion = LicenseState.CurrentSchemaVersion,
                Grant = grant,
                LastTrustedUtc = lastTrustedUtc
            };
        }

        [Fact]
        public void ClockRolledBackBeyondToleranceIsRefused()
        {
            DateTime trusted = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            // Four minutes earlier than the last trusted time is still Valid and six minutes
            // earlier is ClockRollback, so the tolerance lies between four and six minutes.
            Assert.Equal(LicenseAccess.Valid, LicensePolicy.Evaluate(State(LicenseGrant.Base, trusted), trusted.AddMinutes(-4)).Access);
            Assert.Equal(LicenseAccess.ClockRollback, LicensePolicy.Evaluate(State(LicenseGrant.Base, trusted), trusted.AddMinutes(-6)).Access);
        }

        [Fact]
        public void InvalidStateIsRefused()
        {
            DateTime now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            // Three separate refusals: null state, a grant value outside the named ones, and a
            // current time of Local kind instead of UTC.
            Assert.Equal(LicenseAccess.InvalidState, LicensePolicy.Evaluate(null, now).Access);
            Assert.Equal(LicenseAccess.InvalidState, LicensePolicy.Evaluate(State((LicenseGrant)7, now), now).Access);
            Assert.Equal(LicenseAccess.InvalidState, LicensePolicy.Evaluate(State(LicenseGrant.Base, now), DateTime.SpecifyKind(now, DateTimeKind.Local)).Access);
        }
    }

    public sealed class BlindLicenseCodeBufferTests
    {
        [Fact]
        public void NoTypedCodeMatchesTheZeroDigests()
        {
            var buffer = new BlindLicenseCodeBuffer();
            foreach (char c in "12345678abcdefgh")
            {
                // Each character pushed alone must leave the buffer reporting None.
                Assert.Equal(BlindLicenseCommand.None, buffer.Push(c));
            }
            Assert.False(BlindLicenseCodeBuffer.IsKnownCompleteInput("123456"));
            Assert.False(BlindLicenseCodeBuffer.IsKnownCompleteInput("12345678"));
            Assert.False(BlindLicenseCodeBuffer.IsKnownCompleteInput(null));
        }
    }
}
