/*
 * Adapts StrictDataContractJson to the state document serializer interface for
 * FullRestoreCompletionMarker. Read hands StrictDataContractJson.Read a fixed missing-marker
 * message.
 */
using System.IO;

namespace UsbReadOnlyGuard
{
internal sealed class JsonFullRestoreCompletionMarkerSerializer : IStateDocumentSerializer<FullRestoreCompletionMarker>
{
    public void Write(Stream stream, FullRestoreCompletionMarker value)
    {
        StrictDataContractJson.Write(stream, value);
    }

    public FullRestoreCompletionMarker Read(Stream stream)
    {
        return StrictDataContractJson.Read<FullRestoreCompletionMarker>(stream, "Full restore completion marker is missing.");
    }
}
}
