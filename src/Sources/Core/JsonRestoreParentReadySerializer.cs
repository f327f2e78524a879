/*
 * Serializes the parent-ready receipt as JSON through StrictDataContractJson, with a read message
 * naming the receipt.
 */
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard;

internal sealed class JsonRestoreParentReadySerializer
    : IStateDocumentSerializer<RestoreParentReadyReceipt>
{
    public void Write(Stream stream, RestoreParentReadyReceipt value)
    {
        StrictDataContractJson.Write(stream, value);
    }

    public RestoreParentReadyReceipt Read(Stream stream)
    {
        return StrictDataContractJson.Read<RestoreParentReadyReceipt>(
            stream,
            "Restore parent-ready receipt is missing.");
    }
}
