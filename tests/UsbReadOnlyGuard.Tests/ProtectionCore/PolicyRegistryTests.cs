/*
 * Runs one round trip on the compatibility storage device policy value: remove it, set protection,
 * then restore. A restore call whose snapshot differs from what SetProtected wrote reports
 * Conflict and leaves protection in place. The unconditional restore brings back the recorded
 * absence. The finally block deletes the value again, so a failed assertion leaves no policy
 * behind.
 */
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // Through the real registry backend (Mono keeps HKLM in files), the write-protection policy is set, verified
    // and restored only while it still holds the value the product wrote.
    public sealed class PolicyRegistryTests
    {
        [Fact]
        public void PolicyIsSetVerifiedAndRestoredOnlyWhileUnchanged()
        {
            WindowsRegistryBackend backend = new WindowsRegistryBackend();
            RegistryPolicyGateway gateway = new RegistryPolicyGateway(backend);
            // Starting from an absent value makes the original snapshot Exists=false.
            backend.Delete(RegistryPolicyGateway.CompatibilityValue);
            RegistryDwordSnapshot original = gateway.Read(PolicyKind.CompatibilityStorageDevice);
            Assert.False(original.Exists);
            try
            {
                gateway.SetProtected(PolicyKind.CompatibilityStorageDevice);
                Assert.True(gateway.IsProtected(PolicyKind.CompatibilityStorageDevice));

                // A DWORD 0 snapshot differs from what SetProtected wrote, so the conditional
                // restore must report Conflict and write nothing.
                RegistryDwordSnapshot other = new RegistryDwordSnapshot { Exists = true, IsDword = true, Value = 0 };
                Assert.Equal(RestoreOutcome.Conflict,
                    gateway.RestoreIfUnchanged(PolicyKind.CompatibilityStorageDevice, other, original));
                Assert.True(gateway.IsProtected(PolicyKind.CompatibilityStorageDevice));

                // The unconditional restore puts back the absence, so the value no longer exists.
                Assert.Equal(RestoreOutcome.Restored, gateway.Restore(PolicyKind.CompatibilityStorageDevice, original));
                Assert.False(gateway.Read(PolicyKind.CompatibilityStorageDevice).Exists);
                // With the value already absent, restoring the same absence reports NoChange.
                Assert.Equal(RestoreOutcome.NoChange,
                    gateway.RestoreIfUnchanged(PolicyKind.CompatibilityStorageDevice, original, original));
            }
            finally
            {
                backend.Delete(RegistryPolicyGateway.CompatibilityValue);
            }
        }
    }
}
