/*
 * Stores the device policy configuration in a JSON file through SecureAtomicStateFile and guards
 * writes with version numbers. Save takes the configuration the caller last read plus its
 * replacement and validates both. Inside the state file's update callback it accepts the
 * replacement only if the stored version still equals the expected one and the replacement is
 * exactly one higher. GetMutexName exposes the lock name derived from the directory and canonical
 * file name, so other code can take the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard;

internal sealed class JsonDevicePolicyConfigurationSerializer
    : IStateDocumentSerializer<DevicePolicyConfiguration>
{
    public void Write(Stream stream, DevicePolicyConfiguration configuration)
    {
        StrictDataContractJson.Write(stream, configuration);
    }

    public DevicePolicyConfiguration Read(Stream stream)
    {
        return StrictDataContractJson.Read<DevicePolicyConfiguration>(stream,
            "Device policy document does not contain a configuration.");
    }
}

internal sealed class DevicePolicyStore : IDevicePolicyStore
{
    internal const string CanonicalStateFileName = "device-policy.json";
    private const string TemporaryFilePrefix = "device-policy.";
    private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15d);

    private readonly SecureAtomicStateFile<DevicePolicyConfiguration> stateFile;

    /// <summary>
    /// This is the production chain: the JSON serializer, file committer, 15-second wait and
    /// file-system path inspector are filled in here, and the longer constructors let each one be
    /// replaced.
    /// </summary>
    internal DevicePolicyStore(string directory, bool secureDirectory)
        : this(directory, secureDirectory, new JsonDevicePolicyConfigurationSerializer(),
            new FileAtomicStateCommitter(), DefaultMutexTimeout)
    {
    }

    internal DevicePolicyStore(string directory, bool secureDirectory,
        IStateDocumentSerializer<DevicePolicyConfiguration> serializer,
        IAtomicStateCommitter committer, TimeSpan mutexTimeout)
        : this(directory, secureDirectory, serializer, committer, mutexTimeout,
            new FileSystemStatePathInspector())
    {
    }

    internal DevicePolicyStore(string directory, bool secureDirectory,
        IStateDocumentSerializer<DevicePolicyConfiguration> serializer,
        IAtomicStateCommitter committer, TimeSpan mutexTimeout,
        IStatePathInspector pathInspector)
    {
        stateFile = new SecureAtomicStateFile<DevicePolicyConfiguration>(directory,
            CanonicalStateFileName, TemporaryFilePrefix, secureDirectory,
            serializer, committer, DevicePolicyConfigurationValidator.GetError,
            mutexTimeout, null, null, pathInspector);
    }

    public DevicePolicyConfiguration LoadOrCreate()
    {
        // A missing document yields version 0 in Off mode with no allowed devices.
        return stateFile.LoadOrCreate(() => new DevicePolicyConfiguration
        {
            SchemaVersion = 1,
            Version = 0L,
            Mode = ProtectionMode.Off,
            AllowedDevices = new List<AllowedDeviceRecord>()
        });
    }

    public bool TryLoad(out DevicePolicyConfiguration configuration)
    {
        return stateFile.TryLoad(out configuration);
    }

    public void Save(DevicePolicyConfiguration expected, DevicePolicyConfiguration replacement)
    {
        if (expected == null) throw new ArgumentNullException(nameof(expected));
        if (replacement == null) throw new ArgumentNullException(nameof(replacement));
        // Both documents are validated before Update is called, so bad input fails without the
        // state file being involved.
        string expectedError = DevicePolicyConfigurationValidator.GetError(expected);
        if (expectedError != null) throw new ArgumentException(expectedError, nameof(expected));
        string replacementError = DevicePolicyConfigurationValidator.GetError(replacement);
        if (replacementError != null) throw new ArgumentException(replacementError, nameof(replacement));

        stateFile.Update(current =>
        {
            // Compares against the current document passed to the callback. If another writer has
            // advanced the version since the caller read it, this fails as stale instead of
            // overwriting that write.
            if (current.Version != expected.Version)
                throw new InvalidOperationException("Device policy configuration version is stale.");
            // Guards the increment below, which would overflow at long.MaxValue. Example: expected
            // version 4 requires replacement version 5; a replacement of 3 or 6 is rejected.
            if (expected.Version == long.MaxValue)
                throw new ArgumentException("Device policy configuration version cannot advance.", nameof(expected));
            long expectedNext = expected.Version + 1L;
            if (replacement.Version != expectedNext)
                throw new ArgumentException("Replacement device policy version must be the next version.", nameof(replacement));
            return replacement;
        });
    }

    public void Delete()
    {
        stateFile.Delete();
    }

    internal static string GetMutexName(string directory)
    {
        return SecureAtomicStateFile<DevicePolicyConfiguration>.GetMutexName(
            directory, CanonicalStateFileName);
    }
}
