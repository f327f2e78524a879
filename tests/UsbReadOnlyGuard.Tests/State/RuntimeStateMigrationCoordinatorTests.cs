/*
 * Drives the runtime-state migration coordinator end to end through the in-memory harness, one
 * scenario per test. The scenarios are a fresh install, legacy files moved while the service runs,
 * conflicting current state, a staging failure, a stop journal left by a crash, and an already
 * committed activation. Each test inspects the result status, the backend's roots and manifest,
 * the ordered log of service stops and starts, and whether the stop journal is gone. A successful
 * run ends with a committed manifest whose id is marked active and no journal left.
 */
using System;
using System.Text;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class RuntimeStateMigrationCoordinatorTests
    {
        /// <summary>
        /// The current service's name, used to build the expected "stop:" and "start:" log entries.
        /// </summary>
        private static readonly string CurrentService = ProductIdentity.CurrentService.ServiceName;

        private static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }

        // A stop journal that will restart the current service.
        private static RuntimeStateServiceStopTransaction StopJournal(RuntimeStateServiceStopStage stage, string migrationId)
        {
            // Stage and expected migration id vary per test. The current service's fingerprint is
            // the fake's digest of its name, the same value the fake services report, and the
            // legacy service has no intent.
            return new RuntimeStateServiceStopTransaction
            {
                SchemaVersion = RuntimeStateServiceStopTransaction.CurrentSchemaVersion,
                TransactionId = Guid.NewGuid().ToString("D"), Stage = stage, ExpectedMigrationId = migrationId,
                CurrentRestartIntent = RuntimeStateServiceRestartIntent.Start,
                CurrentStableFingerprint = StateFakeServices.Fingerprint(ProductIdentity.CurrentService),
                LegacyRestartIntent = RuntimeStateServiceRestartIntent.None, LegacyStableFingerprint = string.Empty
            };
        }

        [Fact]
        public void FreshInstallActivatesAnEmptyCurrentRoot()
        {
            StateMigrationHarness harness = new StateMigrationHarness();

            // Neither root exists and no service is registered, so nothing is stopped or copied.
            RuntimeStateMigrationResult result = harness.Migrate();

            Assert.Equal(RuntimeStateMigrationStatus.Succeeded, result.Status);
            Assert.True(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(result));
            // The manifest is committed with no entries, and its id becomes the active id.
            Assert.Equal(RuntimeStateMigrationPhase.Committed, harness.Backend.Manifest.Phase);
            Assert.Empty(harness.Backend.Manifest.Entries);
            Assert.Equal(harness.Backend.Manifest.MigrationId, harness.Backend.ActiveMigrationId);
            Assert.Null(harness.Journal.Stored);

            // A second run on the same harness sees the committed activation and reports
            // NotNeeded.
            Assert.Equal(RuntimeStateMigrationStatus.NotNeeded, harness.Migrate().Status);
        }

        [Fact]
        public void LegacyFilesAreMigratedWhileTheRunningServiceIsStopped()
        {
            StateMigrationHarness harness = new StateMigrationHarness();
            // Two legacy files and a running current service.
            harness.Backend.LegacyExists = true;
            harness.Backend.Legacy["device-policy.json"] = Bytes("policy");
            harness.Backend.Legacy["license-state.json"] = Bytes("license");
            harness.Services.Set(ProductIdentity.CurrentService, ServiceDiscoveryState.Running);

            RuntimeStateMigrationResult result = harness.Migrate();

            Assert.Equal(RuntimeStateMigrationStatus.Succeeded, result.Status);
            // Both files land in the current root byte for byte, both are listed in the manifest,
            // and afterwards the legacy root is quarantined.
            Assert.Equal("policy", Encoding.UTF8.GetString(harness.Backend.Current["device-policy.json"]));
            Assert.Equal("license", Encoding.UTF8.GetString(harness.Backend.Current["license-state.json"]));
            Assert.Equal(2, harness.Backend.Manifest.Entries.Count);
            Assert.Equal(harness.Backend.Manifest.MigrationId, harness.Backend.ActiveMigrationId);
            Assert.True(harness.Backend.Quarantined);
            // Stopped through the durable journal, which is then committed; activation forbids a restart.
            Assert.Equal(new[] { "stop:" + CurrentService }, harness.Services.Log.ToArray());
            Assert.Null(harness.Journal.Stored);
        }

        [Fact]
        public void DifferentCurrentStateIsAConflictAndNothingIsTouched()
        {
            // Both roots hold device-policy.json, with different bytes.
            StateMigrationHarness harness = new StateMigrationHarness();
            harness.Backend.LegacyExists = true;
            harness.Backend.CurrentExists = true;
            harness.Backend.Legacy["device-policy.json"] = Bytes("legacy policy");
            harness.Backend.Current["device-policy.json"] = Bytes("administrator policy");
            harness.Services.Set(ProductIdentity.CurrentService, ServiceDiscoveryState.Running);

            RuntimeStateMigrationResult result = harness.Migrate();

            Assert.Equal(RuntimeStateMigrationStatus.Conflict, result.Status);
            Assert.False(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(result));
            // The diagnostic names the conflicting file and is persisted once. The current file
            // keeps its bytes, nothing is activated and the log is empty, so the conflict is found
            // before any service is stopped.
            Assert.Equal("device-policy.json", result.Diagnostic.Target);
            Assert.Single(harness.Backend.Diagnostics);
            Assert.Equal("administrator policy", Encoding.UTF8.GetString(harness.Backend.Current["device-policy.json"]));
            Assert.Null(harness.Backend.ActiveMigrationId);
            Assert.Empty(harness.Services.Log);
        }

        [Fact]
        public void FailureAfterStoppingRestartsTheService()
        {
            StateMigrationHarness harness = new StateMigrationHarness();
            harness.Backend.LegacyExists = true;
            harness.Backend.Legacy["device-policy.json"] = Bytes("policy");
            // Staging throws IOException after the running service has already been stopped.
            harness.Backend.FailStaging = true;
            harness.Services.Set(ProductIdentity.CurrentService, ServiceDiscoveryState.Running);

            RuntimeStateMigrationResult result = harness.Migrate();

            Assert.Equal(RuntimeStateMigrationStatus.Failed, result.Status);
            Assert.Null(harness.Backend.ActiveMigrationId);
            // The service is stopped and then started again, ending Running, with no activation
            // and no journal left.
            Assert.Equal(new[] { "stop:" + CurrentService, "start:" + CurrentService }, harness.Services.Log.ToArray());
            Assert.Equal(ServiceDiscoveryState.Running, harness.Services.StateOf(ProductIdentity.CurrentService));
            Assert.Null(harness.Journal.Stored);
        }

        [Fact]
        public void AStopJournalLeftByACrashIsRolledBackBeforeMigrating()
        {
            StateMigrationHarness harness = new StateMigrationHarness();
            // The service is stopped, and a journal at stage CurrentStopped from an earlier run
            // with a different migration id is present.
            harness.Services.Set(ProductIdentity.CurrentService, ServiceDiscoveryState.Stopped);
            harness.Journal.Stored = StopJournal(RuntimeStateServiceStopStage.CurrentStopped, new string('a', 64));

            RuntimeStateMigrationResult result = harness.Migrate();

            Assert.Equal(RuntimeStateMigrationStatus.Succeeded, result.Status);
            // The crashed run's stop is undone first; the new run then stops it under its own journal.
            Assert.Equal(new[] { "start:" + CurrentService, "stop:" + CurrentService }, harness.Services.Log.ToArray());
            Assert.Null(harness.Journal.Stored);
        }

        [Fact]
        public void ACommittedActivationDiscardsAMatchingJournalWithoutRestarting()
        {
            StateMigrationHarness harness = new StateMigrationHarness();
            harness.Backend.CurrentExists = true;
            // The activation is already committed, and the DoNotRestore journal carries the same
            // 64-character id.
            harness.Backend.ActiveMigrationId = new string('b', 64);
            harness.Journal.Stored = StopJournal(RuntimeStateServiceStopStage.DoNotRestore, new string('b', 64));
            harness.Services.Set(ProductIdentity.CurrentService, ServiceDiscoveryState.Stopped);

            Assert.Equal(RuntimeStateMigrationStatus.NotNeeded, harness.Migrate().Status);
            // Nothing is stopped or started and the journal is removed, so a DoNotRestore journal
            // that matches the active id is dropped rather than rolled back.
            Assert.Empty(harness.Services.Log);
            Assert.Null(harness.Journal.Stored);
        }
    }
}
