/*
 * Builds a bounded copy of a DevicePolicyStatus. Null entries are dropped, and each list stops at
 * its DevicePolicyStatus maximum. Every ProtectionError is rebuilt through CopyError, whose code,
 * step and target pass through Token and whose messages pass through Text. The copy is then
 * checked with GetWireValidationError and rejected if it still fails. Text returns input unchanged
 * when ServiceCommandValidator.IsSafeText accepts it, and otherwise rebuilds it character by
 * character.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UsbReadOnlyGuard
{
    // Clamps a status to what the client's wire validators accept
    // (DevicePolicyStatus / DeviceRuleResult / ProtectionError OnDeserialized).
    internal static class ServiceWireSanitizer
    {
        internal static DevicePolicyStatus CopyStatus(DevicePolicyStatus status)
        {
            // A null status throws, but null entries inside its lists are skipped and do not count
            // toward the limits.
            if (status == null) throw new ArgumentNullException("status");
            List<DeviceRuleResult> devices = new List<DeviceRuleResult>();
            foreach (DeviceRuleResult device in status.Devices)
            {
                if (device == null) continue;
                // Once the cap is reached the loop stops, so the first non-null devices are kept
                // in their original order.
                if (devices.Count >= DevicePolicyStatus.MaximumWireDevices) break;
                // Every device field passes through unchanged except Error, which is rebuilt by
                // CopyError.
                devices.Add(new DeviceRuleResult(
                    device.DeviceKey,
                    device.Device,
                    device.DesiredWritable,
                    device.ActualReadOnly,
                    device.Verified,
                    device.State,
                    device.Source,
                    device.CheckedUtc,
                    CopyError(device.Error)));
            }
            List<AllowedDeviceRecord> allowed = new List<AllowedDeviceRecord>();
            foreach (AllowedDeviceRecord record in status.AllowedDevices)
            {
                if (record == null) continue;
                if (allowed.Count >= DevicePolicyStatus.MaximumWireAllowedDevices) break;
                // Allowed records are added as the same instances, not rebuilt or cleaned.
                allowed.Add(record);
            }
            List<ProtectionError> errors = new List<ProtectionError>();
            foreach (ProtectionError error in status.Errors)
            {
                if (error == null) continue;
                if (errors.Count >= DevicePolicyStatus.MaximumWireErrors) break;
                errors.Add(CopyError(error));
            }
            DevicePolicyStatus copy = new DevicePolicyStatus(
                status.Mode,
                status.ConfigurationVersion,
                status.ServiceHealth,
                devices,
                allowed,
                errors,
                status.RecoveryRequired,
                status.OfficialPolicyEvidence,
                status.CompatibilityPolicyEvidence);
            // Only error text is cleaned here, so a fault in any other field still fails
            // validation and surfaces as an InvalidOperationException with the validator's
            // message.
            string invalid = copy.GetWireValidationError();
            if (invalid != null) throw new InvalidOperationException(invalid);
            return copy;
        }

        internal static ProtectionError CopyError(ProtectionError error)
        {
            // A null error stays null, so a device without an error keeps none.
            if (error == null) return null;
            // NativeCode, HasNativeCode and Recoverable are copied as they are. The three tokens
            // fall back to fixed names when cleaning empties them, while the messages may come
            // back empty.
            return ProtectionError.FromDetails(
                Token(error.Code, 64, "USB-SERVICE-ERROR"),
                Token(error.Step, 64, "service-command"),
                Token(error.Target, 128, "service"),
                error.NativeCode,
                error.HasNativeCode,
                Text(error.UserMessage, 512),
                Text(error.TechnicalMessage, 512),
                error.Recoverable);
        }

        private static string Token(string value, int maximumLength, string fallback)
        {
            string text = Text(value, maximumLength);
            // A fallback replaces any empty result; for example, Token(null, 64,
            // "service-command") returns "service-command".
            return text.Length == 0 ? fallback : text;
        }

        // Drops control characters and broken surrogates, trims and cuts to the
        // limit without splitting a surrogate pair.
        private static string Text(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Fast path: text the validator already accepts is returned as the same string.
            if (ServiceCommandValidator.IsSafeText(value, maximumLength, true)) return value;
            StringBuilder builder = new StringBuilder(Math.Min(value.Length, maximumLength + 1));
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                // A high surrogate is kept only together with the low surrogate that follows it,
                // and index++ skips that partner. A lone half of a pair is dropped.
                if (char.IsHighSurrogate(character))
                {
                    if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                    {
                        builder.Append(character).Append(value[index + 1]);
                        index++;
                    }
                    continue;
                }
                if (char.IsLowSurrogate(character)) continue;
                // Control characters become spaces rather than being removed, so text split by a
                // newline stays split; Trim then removes any at the ends.
                builder.Append(char.IsControl(character) ? ' ' : character);
            }
            string result = builder.ToString().Trim();
            // Cutting at the limit must not split a pair. For example, with a limit of 4 and "abc"
            // plus a surrogate pair (5 chars), result[3] is a high surrogate, so the length drops
            // to 3 and "abc" is kept.
            if (result.Length > maximumLength)
            {
                int length = maximumLength;
                if (char.IsHighSurrogate(result[length - 1])) length--;
                result = result.Substring(0, length).TrimEnd();
            }
            // If the rebuilt text is still rejected, the result is empty, and Token then
            // substitutes its fallback.
            return ServiceCommandValidator.IsSafeText(result, maximumLength, true) ? result : string.Empty;
        }
    }
}
