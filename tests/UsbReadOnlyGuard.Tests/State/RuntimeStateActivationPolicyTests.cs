/*
 * Covers the gates that decide whether the program may go on after runtime state has been
 * relocated. These are which migration outcomes let the main window open, when the service may
 * start, which manifest files an activation receipt must show, and which service-stop journals are
 * accepted. Each test hands plain values or the in-memory fakes to a static policy, then checks
 * its answer or the SecurityException it raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class RuntimeStateActivationPolicyTests
    {
        [Fact]
        public void OnlyAUsableCurrentRootOpensTheMainWindow()
        {
            // The three success outcomes open the window; Conflict, Failed and a null result do
            // not.
            Assert.True(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.NotNeeded, null)));
            Assert.True(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.Succeeded, null)));
            Assert.True(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.SucceededWithLegacyPreserved, null)));
            Assert.False(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.Conflict, null)));
            Assert.False(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.Failed, null)));
            Assert.False(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(null));
        }

        [Fact]
        public void TheServiceRefusesToStartUntilTheMigrationIsCommitted()
        {
            // Legacy state exists but there is neither a current root nor a committed activation,
            // so the guard must refuse.
            StateFakeBackend backend = new StateFakeBackend { LegacyExists = true };
            backend.Legacy["device-policy.json"] = new byte[] { 1 };

            Assert.Throws<SecurityException>(() => RuntimeStateServiceActivationGuard.RequireReady(
                backend, new StateFakeValidator(), StateFakeBackend.LegacyPath, StateFakeBackend.CurrentPath));

            // With a current root present and an active migration id set, the same call returns
            // without throwing.
            backend.CurrentExists = true;
            backend.ActiveMigrationId = new string('c', 64);
            RuntimeStateServiceActivationGuard.RequireReady(
                backend, new StateFakeValidator(), StateFakeBackend.LegacyPath, StateFakeBackend.CurrentPath);
        }

        [Fact]
        public void ActivationNeedsEveryManifestFileButTheRelocatableLicence()
        {
            // The manifest lists both the licence and the device policy.
            RuntimeStateMigrationManifest manifest = new RuntimeStateMigrationManifest
            {
                Entries = new List<RuntimeStateMigrationManifestEntry>
                {
                    new RuntimeStateMigrationManifestEntry { FileName = "license-state.json" },
                    new RuntimeStateMigrationManifestEntry { FileName = "device-policy.json" }
                }
            };

            // Names match regardless of case, and the licence is not demanded. A receipt holding
            // only the licence lacks the device policy, which is returned in the manifest's
            // spelling.
            Assert.Null(RuntimeStateActivationReceiptPolicy.GetMissingExpectedFile(manifest, new[] { "DEVICE-POLICY.json" }));
            Assert.Equal("device-policy.json",
                RuntimeStateActivationReceiptPolicy.GetMissingExpectedFile(manifest, new[] { "license-state.json" }));
        }

        [Fact]
        public void AStopJournalWithoutItsRestartIntentsIsRejected()
        {
            // The journal is parsed from raw JSON that leaves out both restart-intent members and
            // gives empty fingerprints.
            string fingerprint = new string('d', 64);
            string json = "{\"SchemaVersion\":2,\"TransactionId\":\"" + Guid.NewGuid().ToString("D") +
                "\",\"Stage\":2,\"ExpectedMigrationId\":\"" + fingerprint +
                "\",\"CurrentStableFingerprint\":\"\",\"LegacyStableFingerprint\":\"\"}";
            RuntimeStateServiceStopTransaction incomplete;
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                incomplete = (RuntimeStateServiceStopTransaction)
                    new DataContractJsonSerializer(typeof(RuntimeStateServiceStopTransaction)).ReadObject(stream);
            }
            // With the intents absent, validation throws SecurityException.
            Assert.Throws<SecurityException>(() => RuntimeStateServiceStopTransactionSemantics.DemandValid(incomplete));

            // Setting both intents to None makes the same journal valid.
            incomplete.CurrentRestartIntent = RuntimeStateServiceRestartIntent.None;
            incomplete.LegacyRestartIntent = RuntimeStateServiceRestartIntent.None;
            RuntimeStateServiceStopTransactionSemantics.DemandValid(incomplete);

            // A Start intent for the current service is rejected while its stable fingerprint is
            // still the empty string from the JSON.
            incomplete.CurrentRestartIntent = RuntimeStateServiceRestartIntent.Start;
            Assert.Throws<SecurityException>(() => RuntimeStateServiceStopTransactionSemantics.DemandValid(incomplete));
        }
    }
}
