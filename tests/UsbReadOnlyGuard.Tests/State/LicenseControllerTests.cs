/*
 * Runs a licence controller against an in-memory store and a settable clock. Repeated checks hand
 * out the base grant, save a fresh trusted time only once enough time has passed, and report
 * expiry at the deadline. A clock that reports local time, or a store that throws on both load and
 * save, gives an invalid state and never a valid licence.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class LicenseControllerTests
    {
        [Fact]
        public void ChecksCreateTheBaseGrantRefreshTheTrustedTimeAndExpireAtTheDeadline()
        {
            TestLicenceStore store = new TestLicenceStore();
            TestClock clock = new TestClock(new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc));
            LicenseController controller = new LicenseController(store, clock);

            // The first check has no saved state yet, so it creates the base grant and saves it
            // once, stamped with the clock's current time.
            LicenseSnapshot first = controller.Check();
            Assert.Equal(LicenseAccess.Valid, first.Access);
            Assert.True(first.AllowsProtectedMutations);
            Assert.Equal(LicenseGrant.Base, first.Grant);
            Assert.Equal(LicensePolicy.BaseDeadlineUtc, first.DeadlineUtc);
            Assert.Single(store.Saved);
            Assert.Equal(clock.UtcNow, store.Saved[0].LastTrustedUtc);

            // Four minutes after the first save, the check writes nothing, so the trusted time is
            // not rewritten on every check.
            clock.UtcNow = clock.UtcNow.AddMinutes(4);
            controller.Check();
            Assert.Single(store.Saved);

            // One more minute makes five since the last save, and this check saves a second record
            // carrying the new time.
            clock.UtcNow = clock.UtcNow.AddMinutes(1);
            controller.Check();
            Assert.Equal(2, store.Saved.Count);
            Assert.Equal(clock.UtcNow, store.Saved[1].LastTrustedUtc);

            // A check at exactly the deadline is already Expired, so the deadline is exclusive.
            // The save count stays at two, so an expired check writes nothing, and the safety exit
            // stays allowed.
            clock.UtcNow = LicensePolicy.BaseDeadlineUtc;
            LicenseSnapshot expired = controller.Check();
            Assert.Equal(LicenseAccess.Expired, expired.Access);
            Assert.False(expired.AllowsProtectedMutations);
            Assert.True(expired.AllowsSafetyExit);
            Assert.Equal(2, store.Saved.Count);
        }

        [Fact]
        public void ALocalClockOrAFailingStoreNeverYieldsAValidLicence()
        {
            // The wall-clock value matches the UTC case, but DateTimeKind.Local alone makes the
            // controller refuse it.
            TestClock clock = new TestClock(new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Local));
            Assert.Equal(LicenseAccess.InvalidState, new LicenseController(new TestLicenceStore(), clock).Check().Access);

            clock.UtcNow = new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc);
            // Even with a proper UTC time, a store that throws on load gives InvalidState rather
            // than an exception from Check.
            LicenseSnapshot failed = new LicenseController(new ThrowingStore(), clock).Check();
            Assert.Equal(LicenseAccess.InvalidState, failed.Access);
            Assert.False(failed.AllowsProtectedMutations);
        }

        /// <summary>
        /// Throws on load and on save, so the controller can neither read nor persist any licence
        /// state.
        /// </summary>
        private sealed class ThrowingStore : ILicenseStateStore
        {
            public bool TryLoad(out LicenseState state) { throw new System.Security.SecurityException("tampered"); }
            public void Save(LicenseState state) { throw new InvalidOperationException(); }
        }
    }
}
