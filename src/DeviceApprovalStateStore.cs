/*
 * Keeps the device approval state in a JSON file through SecureAtomicStateFile, with a 15-second
 * lock wait and the approval validator. LoadOrCreate falls back to the Normal state built by
 * CreateNormal.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard;

internal sealed class DeviceApprovalStateStore : IDeviceApprovalStateStore
{
    internal const string CanonicalStateFileName = "device-approval.json";

    private readonly SecureAtomicStateFile<DeviceApprovalState> stateFile;

    internal DeviceApprovalStateStore(string directory, bool secureDirectory)
    {
        stateFile = new SecureAtomicStateFile<DeviceApprovalState>(directory,
            CanonicalStateFileName, "device-approval.", secureDirectory,
            new JsonDeviceApprovalStateSerializer(), new FileAtomicStateCommitter(),
            DeviceApprovalStateValidator.GetError, TimeSpan.FromSeconds(15d),
            null, null, new FileSystemStatePathInspector());
    }

    public DeviceApprovalState LoadOrCreate()
    {
        return stateFile.LoadOrCreate(CreateNormal);
    }

    public bool TryLoad(out DeviceApprovalState state)
    {
        return stateFile.TryLoad(out state);
    }

    public void Save(DeviceApprovalState state)
    {
        string error = DeviceApprovalStateValidator.GetError(state);
        // Validating before Save makes a bad state fail with ArgumentException before the file is
        // touched.
        if (error != null) throw new ArgumentException(error, nameof(state));
        stateFile.Save(state);
    }

    public void Delete()
    {
        stateFile.Delete();
    }

    /// <summary>
    /// The starting state has version 0, the Normal phase, no token, empty key lists and
    /// NoDetectionUtc, which is also the value the serializer substitutes for near-zero detection
    /// times.
    /// </summary>
    internal static DeviceApprovalState CreateNormal()
    {
        return new DeviceApprovalState
        {
            SchemaVersion = 1,
            Version = 0L,
            Phase = DeviceApprovalPhase.Normal,
            ApprovalToken = string.Empty,
            LastOnlineDeviceKeys = new List<string>(),
            PendingDeviceKeys = new List<string>(),
            DetectedUtc = DeviceApprovalState.NoDetectionUtc,
            LastFailure = string.Empty
        };
    }
}
