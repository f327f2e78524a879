/*
 * Reads and changes two machine policy DWORD values through an IRegistryBackend; enabling writes 1
 * and disabling writes 0. Each PolicyKind maps to one full value path, which the backend splits
 * into key and value name. The plain write verifies by reading back and throws on a mismatch. The
 * conditional methods first compare the live value, read twice, with a caller's expected snapshot,
 * and report conflicts or no-ops instead of overwriting. Matches defines snapshot equality for all
 * of them.
 */
using System;
using Microsoft.Win32;

namespace UsbReadOnlyGuard;

internal sealed class RegistryPolicyGateway : IPolicyGateway, IConditionalPolicyGateway
{
    /// <summary>
    /// Paths are relative to HKEY_LOCAL_MACHINE, which the Windows backend opens. The last segment
    /// is the value name, such as WriteProtect under StorageDevicePolicies.
    /// </summary>
    internal const string OfficialValue =
        @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}\Deny_Write";
    internal const string CompatibilityValue = @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies\WriteProtect";

    private readonly IRegistryBackend backend;

    internal RegistryPolicyGateway(IRegistryBackend backend)
    {
        if (backend == null)
        {
            throw new ArgumentNullException("backend");
        }
        this.backend = backend;
    }

    public RegistryDwordSnapshot Read(PolicyKind policy)
    {
        return backend.Read(Address(policy));
    }

    public void SetProtected(PolicyKind policy)
    {
        SetWriteProtection(policy, true);
    }

    public void SetWriteProtection(PolicyKind policy, bool enabled)
    {
        string address = Address(policy);
        RegistryDwordSnapshot before = backend.Read(address);
        // An existing non-DWORD value is refused rather than replaced; an absent value is allowed
        // and gets written.
        if (before.Exists && !before.IsDword)
        {
            throw new InvalidOperationException("Policy value exists but is not DWORD.");
        }
        int expected = enabled ? 1 : 0;
        backend.WriteDword(address, expected);
        RegistryDwordSnapshot after = backend.Read(address);
        // Read-back catches a write that did not take or was changed right afterwards. Anything
        // other than an existing DWORD equal to the written 1 or 0 throws.
        if (!after.Exists || !after.IsDword || after.Value != expected)
        {
            throw new InvalidOperationException("Policy value verification failed after write.");
        }
    }

    /// <summary>
    /// Re-reads immediately before mutation.
    /// </summary>
    public ProtectionMutationResult TrySetWriteProtection(
        PolicyKind policy,
        RegistryDwordSnapshot expectedCurrent,
        bool enabled)
    {
        if (expectedCurrent == null)
        {
            throw new ArgumentNullException("expectedCurrent");
        }
        if (expectedCurrent.Exists && !expectedCurrent.IsDword)
        {
            throw new InvalidOperationException("Expected policy value is not DWORD.");
        }

        string address = Address(policy);
        RegistryDwordSnapshot target = new RegistryDwordSnapshot
        {
            Exists = true,
            IsDword = true,
            Value = enabled ? 1 : 0
        };
        // Two consecutive reads must each show either the expected value or the target before
        // writing. A value that already equals the target returns NoChangeNotOwned, since this
        // call did not set it; any other unexpected value returns ExternalConflict.
        ProtectionMutationResult race = ClassifyBeforeWrite(backend.Read(address), expectedCurrent, target);
        if (race != null)
        {
            return race;
        }
        race = ClassifyBeforeWrite(backend.Read(address), expectedCurrent, target);
        if (race != null)
        {
            return race;
        }

        try
        {
            backend.WriteDword(address, target.Value);
            return Matches(backend.Read(address), target)
                ? ProtectionMutationResult.ConfirmedOwned()
                : ProtectionMutationResult.AttemptedUnconfirmed(
                    new InvalidOperationException("Policy mutation verification failed."));
        }
        catch (Exception exception)
        {
            // Any failure during the write or the read-back becomes AttemptedUnconfirmed, so the
            // caller knows a write may have happened. Only OutOfMemoryException and
            // StackOverflowException propagate.
            if (exception is OutOfMemoryException || exception is StackOverflowException)
            {
                throw;
            }
            return ProtectionMutationResult.AttemptedUnconfirmed(exception);
        }
    }

    public bool IsProtected(PolicyKind policy)
    {
        RegistryDwordSnapshot snapshot = backend.Read(Address(policy));
        return snapshot.Exists && snapshot.IsDword && snapshot.Value == 1;
    }

    public RestoreOutcome Restore(PolicyKind policy, RegistryDwordSnapshot snapshot)
    {
        // Expects the value to read as protected (DWORD 1); otherwise RestoreIfUnchanged reports
        // Conflict rather than overwriting.
        return RestoreIfUnchanged(
            policy,
            new RegistryDwordSnapshot { Exists = true, IsDword = true, Value = 1 },
            snapshot);
    }

    /// <summary>Restores the snapshot only while the current value still matches the expected one.</summary>
    public RestoreOutcome RestoreIfUnchanged(
        PolicyKind policy,
        RegistryDwordSnapshot expectedCurrent,
        RegistryDwordSnapshot snapshot)
    {
        string address = Address(policy);
        if (expectedCurrent == null)
        {
            throw new ArgumentNullException("expectedCurrent");
        }
        if (snapshot == null)
        {
            throw new ArgumentNullException("snapshot");
        }
        // Checks run in order. Current must equal expectedCurrent, else Conflict. A current value
        // already equal to the snapshot gives NoChange. A snapshot holding a present non-DWORD
        // value gives Conflict, because WriteDword cannot recreate it.
        RegistryDwordSnapshot current = backend.Read(address);
        if (!Matches(current, expectedCurrent))
        {
            return RestoreOutcome.Conflict;
        }
        if (Matches(current, snapshot))
        {
            return RestoreOutcome.NoChange;
        }
        if (snapshot.Exists && !snapshot.IsDword)
        {
            return RestoreOutcome.Conflict;
        }
        // The checks are repeated on a fresh read just before writing, shortening the window in
        // which another writer could change the value unnoticed.
        current = backend.Read(address);
        if (!Matches(current, expectedCurrent))
        {
            return RestoreOutcome.Conflict;
        }
        if (Matches(current, snapshot))
        {
            return RestoreOutcome.NoChange;
        }
        // An absent snapshot means the value did not exist, so restoring deletes it.
        if (snapshot.Exists)
        {
            backend.WriteDword(address, snapshot.Value);
        }
        else
        {
            backend.Delete(address);
        }
        if (!Matches(backend.Read(address), snapshot))
        {
            throw new InvalidOperationException("Policy restore verification failed.");
        }
        return RestoreOutcome.Restored;
    }

    private static bool Matches(RegistryDwordSnapshot actual, RegistryDwordSnapshot expected)
    {
        // Absent values match regardless of IsDword; for present non-DWORD values only the kind is
        // compared, not Value. Example: expected {Exists, DWORD, 1} against actual {Exists, DWORD,
        // 0} does not match.
        return actual != null && expected != null
            && actual.Exists == expected.Exists
            && (!expected.Exists
                || (actual.IsDword == expected.IsDword
                    && (!expected.IsDword || actual.Value == expected.Value)));
    }

    private static ProtectionMutationResult ClassifyBeforeWrite(
        RegistryDwordSnapshot observed,
        RegistryDwordSnapshot expected,
        RegistryDwordSnapshot target)
    {
        // The target is tested before the expected value. When expected and target coincide, the
        // result is NoChangeNotOwned and no write happens.
        if (Matches(observed, target))
        {
            return ProtectionMutationResult.NoChangeNotOwned();
        }
        return Matches(observed, expected) ? null : ProtectionMutationResult.ExternalConflict();
    }

    private static string Address(PolicyKind policy)
    {
        switch (policy)
        {
            case PolicyKind.OfficialRemovableDisk:
                return OfficialValue;
            case PolicyKind.CompatibilityStorageDevice:
                return CompatibilityValue;
            default:
                // An unknown enum value throws before any registry access.
                throw new ArgumentOutOfRangeException("policy", policy, "Unsupported policy kind.");
        }
    }
}
