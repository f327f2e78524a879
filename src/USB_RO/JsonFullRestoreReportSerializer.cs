/*
 * Reads and writes a full restore report as strict DataContract JSON by delegating both directions
 * to StrictDataContractJson; on read it passes the report-missing message.
 */
using System.IO;

namespace UsbReadOnlyGuard
{
    internal sealed class JsonFullRestoreReportSerializer : IStateDocumentSerializer<FullRestoreReportDocument>
    {
        public void Write(Stream stream, FullRestoreReportDocument value)
        {
            StrictDataContractJson.Write(stream, value);
        }

        public FullRestoreReportDocument Read(Stream stream)
        {
            return StrictDataContractJson.Read<FullRestoreReportDocument>(stream, "Full restore report is missing.");
        }
    }
}
