/*
 * Persists the record of which Defender Device Control settings the product has taken over, as a
 * JSON document kept through SecureAtomicStateFile. The serializer turns the record into and out
 * of a stream. The store wires it to the canonical file name, a temporary-file prefix, the
 * ownership validator and a 15-second lock wait.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard;

internal sealed class JsonDefenderDeviceControlOwnershipSerializer
    : IStateDocumentSerializer<DefenderDeviceControlOwnership>
{
    public void Write(Stream stream, DefenderDeviceControlOwnership state)
    {
        StrictDataContractJson.Write(stream, state);
    }

    public DefenderDeviceControlOwnership Read(Stream stream)
    {
        // The message is what the reader reports when the stream yields no document.
        return StrictDataContractJson.Read<DefenderDeviceControlOwnership>(stream,
            "Defender Device Control ownership document is empty.");
    }
}

internal sealed class DefenderDeviceControlOwnershipStore
    : IDefenderDeviceControlOwnershipStore
{
    internal const string CanonicalStateFileName = "defender-device-control-ownership.json";
    private readonly SecureAtomicStateFile<DefenderDeviceControlOwnership> stateFile;

    internal DefenderDeviceControlOwnershipStore(string directory, bool secureDirectory)
    {
        stateFile = new SecureAtomicStateFile<DefenderDeviceControlOwnership>(
            directory, CanonicalStateFileName, "defender-device-control-ownership.",
            secureDirectory, new JsonDefenderDeviceControlOwnershipSerializer(),
            new FileAtomicStateCommitter(),
            DefenderDeviceControlOwnershipValidator.GetError, TimeSpan.FromSeconds(15d),
            null, null, new FileSystemStatePathInspector());
    }

    public bool TryLoad(out DefenderDeviceControlOwnership state)
    {
        return stateFile.TryLoad(out state);
    }

    public void Save(DefenderDeviceControlOwnership state)
    {
        // Validating here makes an invalid record fail with ArgumentException naming the
        // parameter, before the state file is touched.
        string error = DefenderDeviceControlOwnershipValidator.GetError(state);
        if (error != null) throw new ArgumentException(error, nameof(state));
        stateFile.Save(state);
    }

    public void Delete()
    {
        stateFile.Delete();
    }
}
