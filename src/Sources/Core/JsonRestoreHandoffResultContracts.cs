/*
 * Two serializers that store restore handoff results and the per-handoff deletion journal as JSON
 * through StrictDataContractJson. Each Read passes a message naming the document it expected.
 */
using System.IO;

namespace UsbReadOnlyGuard;

internal sealed class JsonRestoreHandoffResultSerializer
    : IStateDocumentSerializer<RestoreHandoffResult>
{
    public void Write(Stream stream, RestoreHandoffResult value)
    {
        StrictDataContractJson.Write(stream, value);
    }

    public RestoreHandoffResult Read(Stream stream)
    {
        return StrictDataContractJson.Read<RestoreHandoffResult>(
            stream,
            "Restore handoff result is missing.");
    }
}

internal sealed class JsonRestoreHandoffJournalSerializer
    : IStateDocumentSerializer<RestoreHandoffJournal>
{
    public void Write(Stream stream, RestoreHandoffJournal value)
    {
        StrictDataContractJson.Write(stream, value);
    }

    public RestoreHandoffJournal Read(Stream stream)
    {
        return StrictDataContractJson.Read<RestoreHandoffJournal>(
            stream,
            "Restore handoff journal is missing.");
    }
}
