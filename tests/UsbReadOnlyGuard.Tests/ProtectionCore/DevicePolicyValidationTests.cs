/*
 * Checks the two validators for stored device policy data: one for the protection mode and
 * allowlist, one for the record of Defender device control settings taken over. Both return null
 * when the data is valid and an error message otherwise. Each test changes one object step by
 * step, so every assertion depends on the changes made before it.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class DevicePolicyValidationTests
    {
        /// <summary>
        /// Builds a valid record whose key is 64 copies of fill; the fills a, b and c give distinct
        /// lower-case hex keys.
        /// </summary>
        private static AllowedDeviceRecord Allowed(char fill)
        {
            return new AllowedDeviceRecord
            {
                DeviceKey = new string(fill, 64), Model = "Stick", SerialSuffix = "A11", Size = 1024,
                AddedUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            };
        }

        [Fact]
        public void ConfigurationAcceptsTheThreeModesAndAUniqueLowerHexAllowlist()
        {
            DevicePolicyConfiguration configuration = new DevicePolicyConfiguration
            {
                Version = 4, Mode = ProtectionMode.DeviceManaged,
                AllowedDevices = new List<AllowedDeviceRecord> { Allowed('a'), Allowed('b') }
            };
            // DeviceManaged with two distinct keys passes.
            Assert.Null(DevicePolicyConfigurationValidator.GetError(configuration));

            // RecoveryRequired is refused as a stored configuration mode.
            configuration.Mode = ProtectionMode.RecoveryRequired;
            Assert.Equal("Device policy configuration mode is invalid.", DevicePolicyConfigurationValidator.GetError(configuration));
            configuration.Mode = ProtectionMode.Off;
            // With the mode set to Off the error moves to the allowlist, where a third record
            // repeats key a.
            configuration.AllowedDevices.Add(Allowed('a'));
            Assert.Equal("Device policy configuration contains a duplicate allowlist key.", DevicePolicyConfigurationValidator.GetError(configuration));
            // An upper-case A key no longer repeats a, but it breaks the lower-case hex rule.
            configuration.AllowedDevices[2].DeviceKey = new string('A', 64);
            Assert.Equal("Device policy configuration allowlist key is invalid.", DevicePolicyConfigurationValidator.GetError(configuration));
            // A fresh c record clears the key error, so the five-character suffix is the only
            // fault left, while A11 passes.
            configuration.AllowedDevices[2] = Allowed('c');
            configuration.AllowedDevices[2].SerialSuffix = "12345";
            Assert.Equal("Device policy configuration serial suffix is invalid.", DevicePolicyConfigurationValidator.GetError(configuration));
        }

        /// <summary>
        /// Snapshot of an absent value: no kind and an empty string.
        /// </summary>
        private static RegistryValueSnapshot Missing()
        {
            return new RegistryValueSnapshot { Exists = false, Kind = RegistryValueKindSnapshot.None, StringValue = string.Empty };
        }

        [Fact]
        public void DefenderOwnershipRecordsOnlyMissingDwordOrStringOriginals()
        {
            // Active and committed, with absolute rules and groups paths, a DWORD original, a
            // string original and a missing original; this combination passes.
            DefenderDeviceControlOwnership ownership = new DefenderDeviceControlOwnership
            {
                Active = true, PolicyCommitted = true,
                GroupsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "groups.xml"),
                RulesPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rules.xml"),
                OriginalEnabled = new RegistryValueSnapshot { Exists = true, Kind = RegistryValueKindSnapshot.Dword, DwordValue = 1, StringValue = string.Empty },
                OriginalGroups = new RegistryValueSnapshot { Exists = true, Kind = RegistryValueKindSnapshot.String, StringValue = @"C:\old.xml" },
                OriginalRules = Missing()
            };
            Assert.Null(DefenderDeviceControlOwnershipValidator.GetError(ownership));

            // A raw Kind of 3 is refused.
            ownership.OriginalRules = new RegistryValueSnapshot { Exists = true, Kind = 3, StringValue = string.Empty };
            Assert.NotNull(DefenderDeviceControlOwnershipValidator.GetError(ownership));
            ownership.OriginalRules = Missing();
            // A snapshot marked missing that still carries a DWORD value is refused.
            ownership.OriginalRules.DwordValue = 7;
            Assert.NotNull(DefenderDeviceControlOwnershipValidator.GetError(ownership));
            ownership.OriginalRules = Missing();
            // A relative rules path is refused.
            ownership.RulesPath = "rules.xml";
            Assert.NotNull(DefenderDeviceControlOwnershipValidator.GetError(ownership));

            DefenderDeviceControlOwnership inactive = new DefenderDeviceControlOwnership();
            // A default, inactive record passes, but marking its policy committed while it is
            // inactive is refused.
            Assert.Null(DefenderDeviceControlOwnershipValidator.GetError(inactive));
            inactive.PolicyCommitted = true;
            Assert.NotNull(DefenderDeviceControlOwnershipValidator.GetError(inactive));
        }
    }
}
