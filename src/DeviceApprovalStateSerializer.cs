/*
 * Reads and writes the device approval state as JSON, and on read clears a near-zero detection
 * time in the Normal phase.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard;

internal sealed class JsonDeviceApprovalStateSerializer : IStateDocumentSerializer<DeviceApprovalState>
{
    public void Write(Stream stream, DeviceApprovalState state)
    {
        StrictDataContractJson.Write(stream, state);
    }

    public DeviceApprovalState Read(Stream stream)
    {
        DeviceApprovalState state = StrictDataContractJson.Read<DeviceApprovalState>(
            stream,
            "Device approval document does not contain a state.");
        // A Normal-phase DetectedUtc at or below 14 hours' worth of ticks (for example three
        // hours) is replaced by NoDetectionUtc; other phases keep their value.
        if (state.Phase == DeviceApprovalPhase.Normal
            && state.DetectedUtc.Ticks <= TimeSpan.FromHours(14d).Ticks)
            state.DetectedUtc = DeviceApprovalState.NoDetectionUtc;
        return state;
    }
}
