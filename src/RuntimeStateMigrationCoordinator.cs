/*
 * Moves runtime-state files from a legacy directory into a current directory as a staged, verified
 * transaction. RuntimeStateMigrationCoordinator.Migrate holds a global operation lease and
 * re-captures and verifies both root proofs between steps. It stops known services through a
 * lease, then stages each legacy file, writes a Staging-phase manifest, commits the files, writes
 * a Committed manifest and marks the current root active. Before activation, a failure restores
 * the stopped services. After activation, the stop is committed, and cleanup problems are reported
 * as success with the legacy state preserved. The three classes after the coordinator implement
 * the quiescence, authorization and legacy-security interfaces that the coordinator consumes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Runs the whole migration in one Migrate call. Every filesystem read, write, proof capture
    /// and freshness check goes through the backend. Other checks are delegated to the validator,
    /// the authorization and the quiescence collaborators. The instance keeps no per-run state in
    /// fields, so all run state lives in locals of Migrate.
    /// </summary>
    internal sealed class RuntimeStateMigrationCoordinator
    {
        private readonly IRuntimeStateMigrationBackend backend;
        private readonly IRuntimeStateDocumentValidator validator;
        private readonly IProtectionOperationGate operationGate;
        private readonly IRuntimeStateWriterQuiescence quiescence;
        private readonly RuntimeStateQuiescenceAuthority quiescenceAuthority;
        private readonly IRuntimeStateMigrationAuthorization authorization;
        private readonly IRuntimeStateLegacySecurityPreparer legacySecurity;
        private readonly IRuntimeStateKnownServiceStopCoordinator serviceStopper;
        private readonly LegacyStateProofAuthority proofAuthority;
        /// <summary>
        /// These are root paths rather than proofs. Migrate captures a fresh RuntimeStateRootProof
        /// from each path several times, so that every check uses the directory state as it was
        /// after the previous step.
        /// </summary>
        private readonly string legacyRoot;
        private readonly string currentRoot;

        internal RuntimeStateMigrationCoordinator(
            IRuntimeStateMigrationBackend backend,
            IRuntimeStateDocumentValidator validator,
            IProtectionOperationGate operationGate,
            IRuntimeStateWriterQuiescence quiescence,
            RuntimeStateQuiescenceAuthority quiescenceAuthority,
            IRuntimeStateMigrationAuthorization authorization,
            IRuntimeStateLegacySecurityPreparer legacySecurity,
            IRuntimeStateKnownServiceStopCoordinator serviceStopper,
            LegacyStateProofAuthority proofAuthority,
            string legacyRoot,
            string currentRoot)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            if (validator == null) throw new ArgumentNullException("validator");
            if (operationGate == null) throw new ArgumentNullException("operationGate");
            if (quiescence == null) throw new ArgumentNullException("quiescence");
            if (authorization == null) throw new ArgumentNullException("authorization");
            if (legacySecurity == null) throw new ArgumentNullException("legacySecurity");
            if (serviceStopper == null) throw new ArgumentNullException("serviceStopper");
            if (quiescenceAuthority == null) throw new ArgumentNullException("quiescenceAuthority");
            if (proofAuthority == null) throw new ArgumentNullException("proofAuthority");
            if (legacyRoot == null) throw new ArgumentNullException("legacyRoot");
            if (currentRoot == null) throw new ArgumentNullException("currentRoot");

            this.backend = backend;
            this.validator = validator;
            this.operationGate = operationGate;
            this.quiescence = quiescence;
            this.quiescenceAuthority = quiescenceAuthority;
            this.authorization = authorization;
            this.legacySecurity = legacySecurity;
            this.serviceStopper = serviceStopper;
            this.proofAuthority = proofAuthority;
            this.legacyRoot = legacyRoot;
            this.currentRoot = currentRoot;
        }

        /// <summary>
        /// Returns a result rather than throwing for every non-critical failure. The order of steps
        /// is: operation lock, root capture, legacy security preparation, recovery of pending
        /// service stops, authorization, source validation, conflict checks, staging, service stop,
        /// re-validation, staged copy, commit, activation and legacy quarantine. The two leases are
        /// released in the finally block in both success and failure paths. The activated flag
        /// chooses between restoring services and keeping them stopped when an exception escapes.
        /// </summary>
        internal RuntimeStateMigrationResult Migrate()
        {
            IProtectionOperationLease operationLease = null;
            IRuntimeStateKnownServiceStopLease serviceLease = null;
            // Becomes true immediately after MarkActive succeeds. From that point the new state is
            // live, so failures are reported as activated-with-cleanup-pending instead of Failed,
            // and services are not restored.
            bool activated = false;
            try
            {
                operationLease = operationGate.TryAcquire();
                // A null lease and a lease with Acquired false are treated the same. Nothing has
                // been touched yet, so the method returns Failed without calling any backend
                // method.
                if (operationLease == null || !operationLease.Acquired)
                {
                    return Fail(RuntimeStateMigrationStatus.Failed, "获取锁", "运行状态迁移",
                        "无法获取产品全局操作锁，迁移未开始。", null, "关闭其他正在执行保护操作的窗口后重试。");
                }

                backend.InitializeCurrentRoot();
                RuntimeStateRootProof legacy = backend.CaptureRoot(legacyRoot);
                RuntimeStateRootProof current = backend.CaptureRoot(currentRoot);
                backend.VerifyRoot(legacy);
                backend.VerifyRoot(current);
                // Preparing the legacy directory's security may change what a capture observes.
                // Both proofs are therefore captured and verified again, so that later checks
                // compare against the state after Prepare.
                if (legacy.Exists)
                {
                    legacySecurity.Prepare(legacy.RequestedPath, RuntimeStatePaths.KnownStateFileNames);
                    legacy = backend.CaptureRoot(legacyRoot);
                    current = backend.CaptureRoot(currentRoot);
                    backend.VerifyRoot(legacy);
                    backend.VerifyRoot(current);
                }

                // A committed activation id means an earlier run already activated the current
                // root. RecoverPending runs whether or not the id is null, and the roots are
                // captured again afterwards because recovery happens between two captures.
                string activationMigrationId = backend.GetCommittedActivationMigrationId(current, validator);
                serviceStopper.RecoverPending(activationMigrationId);
                legacy = backend.CaptureRoot(legacyRoot);
                current = backend.CaptureRoot(currentRoot);
                backend.VerifyRoot(legacy);
                backend.VerifyRoot(current);
                if (activationMigrationId != null)
                {
                    return new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.NotNeeded, null);
                }

                // When there is no legacy root, nothing needs copying. An empty manifest is still
                // committed and activated, so the next run sees an activation id and returns
                // NotNeeded.
                if (!legacy.Exists)
                {
                    if (!authorization.AllowsMigration(legacy, current))
                    {
                        return Unauthorized();
                    }
                    RuntimeStateMigrationManifest placeholder = CreateManifest(legacy, current, new RuntimeStateFileSnapshot[0]);
                    // PrepareStaging returns a new current-root proof. The manifest is built again
                    // from that proof because MigrationId is computed from
                    // current.DirectoryIdentity. This keeps the id used for the service stop and
                    // the written manifest tied to the staged root.
                    current = backend.PrepareStaging(current, placeholder).CurrentRoot;
                    RuntimeStateMigrationManifest emptyManifest = CreateManifest(
                        legacy, current, new RuntimeStateFileSnapshot[0]);
                    serviceLease = serviceStopper.EnsureStopped(emptyManifest.MigrationId);
                    // The service lease is checked as fresh before each durable write. A lease
                    // that has gone stale aborts the run through the catch block, which restores
                    // services while activated is still false.
                    serviceLease.VerifyFresh();
                    quiescenceAuthority.Verify(quiescence.ProveStopped());
                    backend.VerifyRoot(legacy);
                    backend.VerifyRoot(current);
                    emptyManifest.Phase = RuntimeStateMigrationPhase.Committed;
                    serviceLease.VerifyFresh();
                    backend.WriteManifest(current, emptyManifest);
                    serviceLease.VerifyFresh();
                    backend.MarkActive(current, emptyManifest);
                    activated = true;
                    // Once the root is active, the lease is told not to restore services.
                    // CommitStoppedServices then takes ownership of it and sets serviceLease to
                    // null, so the finally block does not dispose it a second time.
                    serviceLease.MarkDoNotRestore();
                    Exception cleanupFailure = CommitStoppedServices(ref serviceLease);
                    if (cleanupFailure != null)
                    {
                        return ActivatedWithCleanupPending(current.RequestedPath, cleanupFailure);
                    }
                    return new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.Succeeded, null);
                }

                if (!authorization.AllowsMigration(legacy, current))
                {
                    return Unauthorized();
                }

                // Every legacy entry must be a known, unique, regular file. Each entry is read and
                // validated into a snapshot, and the sorted result is split so that documents
                // marked PreserveInLegacy stay behind.
                RuntimeStateEntry[] legacyEntries = backend.EnumerateLegacy(legacy);
                RequireOnlyKnownRegularFiles(legacyEntries);
                List<RuntimeStateFileSnapshot> sources = ReadAndValidateSources(legacy, legacyEntries);
                bool retiredLegacyServiceStatePresent;
                List<RuntimeStateFileSnapshot> migratableSources = SelectMigratableSources(
                    sources, out retiredLegacyServiceStatePresent);
                RuntimeStateEntry[] currentEntries = backend.EnumerateCurrent(current);
                // This first pass rejects the durable service-stop journal file. That file is
                // accepted only in the later check, which runs after EnsureStopped.
                RequireSafeCurrentEntries(currentEntries, false);
                // A non-null conflict is returned as a Conflict result before any staging or
                // service stop happens, so nothing needs restoring.
                RuntimeStateMigrationResult conflict = FindCurrentConflict(
                    current, currentEntries, migratableSources, retiredLegacyServiceStatePresent);
                if (conflict != null)
                {
                    return conflict;
                }

                RuntimeStateMigrationManifest manifest = CreateManifest(legacy, current, migratableSources);
                // Compares the computed manifest with whatever staging state an earlier run may
                // have left. If they disagree, the method reports a conflict instead of reusing
                // the staging state.
                string resumeConflict = backend.GetResumeConflict(current, manifest);
                if (resumeConflict != null)
                {
                    return Conflict(resumeConflict);
                }

                RuntimeStateStagingProof staging = backend.PrepareStaging(current, manifest);
                current = staging.CurrentRoot;
                manifest = CreateManifest(legacy, current, migratableSources);
                serviceLease = serviceStopper.EnsureStopped(manifest.MigrationId);
                serviceLease.VerifyFresh();
                RuntimeStateQuiescenceProof quiescenceProof = quiescence.ProveStopped();
                quiescenceAuthority.Verify(quiescenceProof);
                backend.VerifyRoot(legacy);
                backend.VerifyRoot(current);
                // After the services are stopped, the legacy entry set, every source snapshot
                // (including preserved ones) and the current directory are all checked again.
                // Anything that changed between the first validation and quiescence aborts the
                // run.
                RuntimeStateEntry[] legacyBeforeCommit = backend.EnumerateLegacy(legacy);
                RequireOnlyKnownRegularFiles(legacyBeforeCommit);
                RequireSameSourceEntries(legacyBeforeCommit, sources);
                foreach (RuntimeStateFileSnapshot source in sources)
                {
                    backend.VerifySnapshotFresh(legacy, source);
                }
                RuntimeStateEntry[] currentBeforeCommit = backend.EnumerateCurrent(current);
                RequireSafeCurrentEntries(currentBeforeCommit, true);
                if (FindCurrentConflict(current, currentBeforeCommit, migratableSources, retiredLegacyServiceStatePresent) != null)
                {
                    // Throwing instead of returning a Conflict result sends this case through the
                    // catch block. That block restores the stopped services before it reports
                    // Failed.
                    throw new InvalidDataException("The current runtime state changed after validation.");
                }
                if (backend.GetResumeConflict(current, manifest) != null)
                {
                    throw new InvalidDataException("The staging state changed after validation.");
                }

                foreach (RuntimeStateFileSnapshot source in migratableSources)
                {
                    RuntimeStateFileSnapshot existing;
                    // A file that already exists in the current root is skipped.
                    // FindCurrentConflict has just confirmed that any such file has the same
                    // content as its source.
                    if (backend.TryReadStable(current, source.FileName, out existing))
                    {
                        continue;
                    }
                    backend.VerifyRoot(legacy);
                    backend.VerifyRoot(current);
                    backend.VerifySnapshotFresh(legacy, source);
                    serviceLease.VerifyFresh();
                    backend.WriteStaged(staging, manifest, source);
                    // The staged copy is read back and must match the source's length and SHA-256
                    // digest. It is then validated as a document. The source is checked again
                    // afterwards, so a legacy change during the copy is caught.
                    byte[] staged = backend.ReadStaged(staging, manifest, source.FileName);
                    RequireContent(source, staged, "暂存文件摘要或长度不一致。");
                    validator.Validate(source.FileName, staged);
                    backend.VerifySnapshotFresh(legacy, source);
                }

                serviceLease.VerifyFresh();
                // This manifest is still in the Staging phase and is written before any
                // destination file is committed. After the write, quiescence is proven again
                // before files are moved into place.
                backend.WriteManifest(current, manifest);
                quiescenceAuthority.Verify(quiescence.ProveStopped());

                foreach (RuntimeStateFileSnapshot source in migratableSources)
                {
                    RuntimeStateFileSnapshot existing;
                    // A destination that now exists must be byte-identical to its source. If
                    // another writer created it with different content, the run throws instead of
                    // overwriting it.
                    if (backend.TryReadStable(current, source.FileName, out existing))
                    {
                        if (!source.HasSameContent(existing))
                        {
                            throw new InvalidDataException("The committed destination changed during migration.");
                        }
                        continue;
                    }
                    backend.VerifyRoot(legacy);
                    backend.VerifyRoot(current);
                    backend.VerifySnapshotFresh(legacy, source);
                    serviceLease.VerifyFresh();
                    backend.CommitStaged(staging, manifest, source);
                }

                // Every migratable file must now be readable from the current root with matching
                // content and must pass validation. Only then is the manifest moved to the
                // Committed phase.
                foreach (RuntimeStateFileSnapshot source in migratableSources)
                {
                    RuntimeStateFileSnapshot committed;
                    if (!backend.TryReadStable(current, source.FileName, out committed) || !source.HasSameContent(committed))
                    {
                        throw new IOException("提交后的状态文件摘要或长度不一致。");
                    }
                    validator.Validate(source.FileName, committed.Document);
                }

                manifest.Phase = RuntimeStateMigrationPhase.Committed;
                serviceLease.VerifyFresh();
                backend.WriteManifest(current, manifest);

                backend.VerifyRoot(legacy);
                backend.VerifyRoot(current);
                serviceLease.VerifyFresh();
                // The roots and the lease are verified immediately before activation, because
                // MarkActive is the point after which the run no longer rolls back.
                backend.MarkActive(current, manifest);
                activated = true;
                serviceLease.MarkDoNotRestore();
                Exception postActivationFailure = null;
                RuntimeStateMigrationResult result;
                try
                {
                    // Quarantining legacy state needs a proof issued for this legacy root, current
                    // root and manifest. It also needs another quiescence proof. A false return,
                    // or any non-critical exception, leaves the legacy directory in place and
                    // yields SucceededWithLegacyPreserved.
                    VerifiedLegacyStateProof legacyProof = proofAuthority.Issue(legacy, current, manifest);
                    serviceLease.VerifyFresh();
                    quiescenceAuthority.Verify(quiescence.ProveStopped());
                    result = backend.TryQuarantineLegacy(legacyProof)
                        ? new RuntimeStateMigrationResult(RuntimeStateMigrationStatus.Succeeded, null)
                        : LegacyPreserved(legacy.RequestedPath, null);
                }
                catch (Exception exception)
                {
                    if (IsCritical(exception))
                    {
                        throw;
                    }
                    postActivationFailure = exception;
                    result = LegacyPreserved(legacy.RequestedPath, exception);
                }

                Exception journalCleanupFailure = CommitStoppedServices(ref serviceLease);
                if (journalCleanupFailure != null)
                {
                    // For example, if quarantine threw an IOException and the journal commit also
                    // failed, both are wrapped in one AggregateException. If only the journal
                    // cleanup failed, that exception is passed through unchanged.
                    Exception aggregate = postActivationFailure == null
                        ? journalCleanupFailure
                        : new AggregateException(
                            "Legacy isolation and activated journal cleanup both failed.",
                            new Exception[] { postActivationFailure, journalCleanupFailure });
                    return ActivatedWithCleanupPending(legacy.RequestedPath, aggregate);
                }
                return result;
            }
            catch (Exception exception)
            {
                // The variable exception may be replaced by an AggregateException that includes a
                // cleanup failure. The original is kept so that the critical check applies to the
                // exception that actually ended the run.
                Exception original = exception;
                if (activated)
                {
                    // After activation the services stay stopped and only the lease is disposed.
                    // Before activation, Restore is attempted so that a failed migration leaves
                    // the previous services running.
                    exception = DisposeActivatedStoppedServices(ref serviceLease, exception);
                }
                else
                {
                    exception = RestoreStoppedServices(ref serviceLease, exception);
                }
                if (IsCritical(original))
                {
                    // A critical exception is rethrown only after the service lease has been
                    // handled. The bare throw rethrows the original exception, not the aggregate.
                    throw;
                }
                if (activated)
                {
                    return ActivatedWithCleanupPending(currentRoot, exception);
                }
                return Fail(RuntimeStateMigrationStatus.Failed, "安全迁移", legacyRoot,
                    TranslateException(exception), exception,
                    "保留旧目录和现有新设置，查看完整诊断后重试或联系服务商。");
            }
            finally
            {
                // Helper methods set serviceLease to null once they take ownership. So this
                // finally block disposes only a lease that no helper consumed, such as one on an
                // early return path.
                if (serviceLease != null) serviceLease.Dispose();
                if (operationLease != null) operationLease.Dispose();
            }
        }

        /// <summary>
        /// Used when the new state is active but the legacy directory was not quarantined. The
        /// status is still a success variant, and failure may be null when quarantine simply
        /// returned false.
        /// </summary>
        private RuntimeStateMigrationResult LegacyPreserved(string target, Exception failure)
        {
            return Fail(RuntimeStateMigrationStatus.SucceededWithLegacyPreserved, "隔离旧状态", target,
                "新运行状态已经提交并启用；旧目录已保留，未执行不安全删除。", failure,
                "确认旧目录没有外部修改后，可由服务商进行安全清理。");
        }

        /// <summary>
        /// Reports success with pending work. This case means the new state is committed and
        /// active, but the service-stop journal or the lease cleanup did not complete.
        /// </summary>
        private RuntimeStateMigrationResult ActivatedWithCleanupPending(string target, Exception failure)
        {
            return Fail(RuntimeStateMigrationStatus.SucceededWithLegacyPreserved, "清理已激活迁移事务", target,
                "新运行状态已经完整提交并启用，但迁移收尾未完成；后台服务不会恢复到旧运行状态。", failure,
                "重新启动程序后将使用匹配的激活凭据继续清理；如仍失败，请查看完整诊断。");
        }

        /// <summary>
        /// Takes ownership of the lease by setting the caller's reference to null. It then commits
        /// the lease and always disposes it. Failures are returned rather than thrown so that an
        /// activated migration still reports its result. If both Commit and Dispose fail, the two
        /// failures are combined into one AggregateException.
        /// </summary>
        private static Exception CommitStoppedServices(ref IRuntimeStateKnownServiceStopLease lease)
        {
            if (lease == null) throw new InvalidOperationException("The service stop lease is missing.");
            IRuntimeStateKnownServiceStopLease owned = lease;
            lease = null;
            Exception failure = null;
            try { owned.Commit(); }
            catch (Exception commitFailure)
            {
                if (IsCritical(commitFailure)) throw;
                failure = commitFailure;
            }
            finally
            {
                try { owned.Dispose(); }
                catch (Exception cleanupFailure)
                {
                    if (IsCritical(cleanupFailure)) throw;
                    failure = failure == null ? cleanupFailure
                        : new AggregateException("Activated service-stop journal cleanup failed more than once.",
                            new Exception[] { failure, cleanupFailure });
                }
            }
            return failure;
        }

        /// <summary>
        /// Used in the catch path after activation. It only disposes the lease, never restores it,
        /// and combines a disposal failure with the failure that caused the catch.
        /// </summary>
        private static Exception DisposeActivatedStoppedServices(
            ref IRuntimeStateKnownServiceStopLease lease, Exception failure)
        {
            if (lease == null) return failure;
            IRuntimeStateKnownServiceStopLease owned = lease;
            lease = null;
            try { owned.Dispose(); return failure; }
            catch (Exception cleanupFailure)
            {
                if (IsCritical(cleanupFailure)) throw;
                return new AggregateException(
                    "Post-activation processing and activated service-stop journal cleanup both failed.",
                    new Exception[] { failure, cleanupFailure });
            }
        }

        /// <summary>
        /// Used in the catch path before activation. Restore is attempted and Dispose always
        /// follows in the finally block. When Restore fails, the aggregate message names both
        /// exception types and messages, so the diagnostic shows the migration failure and the
        /// restore failure together.
        /// </summary>
        private static Exception RestoreStoppedServices(
            ref IRuntimeStateKnownServiceStopLease lease, Exception failure)
        {
            if (lease == null) return failure;
            IRuntimeStateKnownServiceStopLease owned = lease;
            lease = null;
            try { owned.Restore(); return failure; }
            catch (Exception restoreFailure)
            {
                if (IsCritical(restoreFailure)) throw;
                return new AggregateException(
                    "Runtime-state migration failed and the previously running service could not be restored. Migration failure: " +
                    failure.GetType().FullName + ": " + (failure.Message ?? string.Empty) + "; restore failure: " +
                    restoreFailure.GetType().FullName + ": " + (restoreFailure.Message ?? string.Empty) + ".",
                    new Exception[] { failure, restoreFailure });
            }
            finally { owned.Dispose(); }
        }

        /// <summary>
        /// Each entry is read as a stable snapshot, validated and then checked for freshness. An
        /// entry that cannot be read means the directory changed after enumeration, so the method
        /// throws. Validation errors are wrapped with the file name.
        /// </summary>
        private List<RuntimeStateFileSnapshot> ReadAndValidateSources(RuntimeStateRootProof legacy, RuntimeStateEntry[] entries)
        {
            List<RuntimeStateFileSnapshot> sources = new List<RuntimeStateFileSnapshot>();
            foreach (RuntimeStateEntry entry in entries)
            {
                RuntimeStateFileSnapshot snapshot;
                if (!backend.TryReadStable(legacy, entry.Name, out snapshot))
                {
                    throw new IOException("源状态文件在枚举后消失。");
                }
                try
                {
                    validator.Validate(entry.Name, snapshot.Document);
                }
                catch (Exception exception)
                {
                    if (IsCritical(exception))
                    {
                        throw;
                    }
                    throw new InvalidDataException("状态文件“" + entry.Name + "”格式或完整性验证失败。", exception);
                }
                backend.VerifySnapshotFresh(legacy, snapshot);
                sources.Add(snapshot);
            }
            // The sort is by file name, ignoring case. CreateManifest and the manifest identity
            // therefore receive the snapshots in a fixed order, whatever order the backend
            // enumerates them in.
            sources.Sort(delegate(RuntimeStateFileSnapshot left, RuntimeStateFileSnapshot right)
            {
                return string.Compare(left.FileName, right.FileName, StringComparison.OrdinalIgnoreCase);
            });
            return sources;
        }

        /// <summary>
        /// Checks that the re-enumerated legacy entries are exactly the validated set. The name
        /// test catches added or renamed entries, and the count test catches removed ones. For
        /// example, with sources {a, b} and entries {a}, seen ends at 1, which differs from 2, so
        /// the method throws. Duplicate entries are assumed to be rejected earlier by
        /// RequireOnlyKnownRegularFiles.
        /// </summary>
        private static void RequireSameSourceEntries(
            IEnumerable<RuntimeStateEntry> entries, IEnumerable<RuntimeStateFileSnapshot> sources)
        {
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeStateFileSnapshot source in sources) expected.Add(source.FileName);
            int seen = 0;
            foreach (RuntimeStateEntry entry in entries)
            {
                seen += 1;
                if (!expected.Contains(entry.Name))
                    throw new InvalidDataException("The legacy runtime-state entry set changed after validation.");
            }
            if (seen != expected.Count)
                throw new InvalidDataException("The legacy runtime-state entry set changed after validation.");
        }

        /// <summary>
        /// Documents that the validator marks PreserveInLegacy are left out of the migration. The
        /// out flag records that at least one was present. FindCurrentConflict uses that flag to
        /// accept an independently valid current service-install-state file.
        /// </summary>
        private List<RuntimeStateFileSnapshot> SelectMigratableSources(
            IEnumerable<RuntimeStateFileSnapshot> sources, out bool retiredLegacyServiceStatePresent)
        {
            retiredLegacyServiceStatePresent = false;
            List<RuntimeStateFileSnapshot> result = new List<RuntimeStateFileSnapshot>();
            foreach (RuntimeStateFileSnapshot source in sources)
            {
                if (validator.GetDisposition(source.FileName, source.Document) ==
                    RuntimeStateDocumentDisposition.PreserveInLegacy)
                {
                    retiredLegacyServiceStatePresent = true;
                    continue;
                }
                result.Add(source);
            }
            return result;
        }

        /// <summary>
        /// Returns a Conflict result, or null when the current root can accept the sources. First,
        /// known state files in the current root that have no matching source must be acceptable
        /// independent state. Then every source that already exists in the current root must
        /// validate and match byte for byte.
        /// </summary>
        private RuntimeStateMigrationResult FindCurrentConflict(
            RuntimeStateRootProof current, IEnumerable<RuntimeStateEntry> currentEntries,
            IEnumerable<RuntimeStateFileSnapshot> sources, bool allowIndependentCurrentServiceState)
        {
            HashSet<string> sourceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeStateFileSnapshot source in sources)
            {
                sourceNames.Add(source.FileName);
            }
            foreach (RuntimeStateEntry entry in currentEntries)
            {
                if (RuntimeStatePaths.IsKnownStateFileName(entry.Name) && !sourceNames.Contains(entry.Name))
                {
                    // When the flag is false, only the five named audit, approval and ownership
                    // files may exist on their own. When it is true, service-install-state.json is
                    // also allowed, and in both cases the file must pass
                    // IsValidIndependentCurrentServiceState. For example, with the flag false, an
                    // unmatched service-install-state.json makes the first clause true and
                    // produces a Conflict.
                    if ((!allowIndependentCurrentServiceState &&
                         !string.Equals(entry.Name, "audit-shutdown-receipt.json", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(entry.Name, "audit-policy-ownership.json", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(entry.Name, "security-event-bookmark.json", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(entry.Name, "device-approval.json", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(entry.Name, "defender-device-control-ownership.json", StringComparison.OrdinalIgnoreCase)) ||
                        !IsValidIndependentCurrentServiceState(current, entry.Name))
                    {
                        return Conflict(entry.Name);
                    }
                }
            }
            foreach (RuntimeStateFileSnapshot source in sources)
            {
                RuntimeStateFileSnapshot existing;
                if (backend.TryReadStable(current, source.FileName, out existing))
                {
                    validator.Validate(source.FileName, existing.Document);
                    if (!source.HasSameContent(existing))
                    {
                        return Conflict(source.FileName);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts only the six listed names. The service install file must be the current
        /// service-install-state form, and the other five must pass the validator. Any non-critical
        /// exception, including a failed freshness check, counts as not valid instead of
        /// propagating.
        /// </summary>
        private bool IsValidIndependentCurrentServiceState(RuntimeStateRootProof current, string fileName)
        {
            bool serviceContract = string.Equals(fileName, "service-install-state.json", StringComparison.OrdinalIgnoreCase);
            bool auditReceipt = string.Equals(fileName, "audit-shutdown-receipt.json", StringComparison.OrdinalIgnoreCase);
            bool auditOwnership = string.Equals(fileName, "audit-policy-ownership.json", StringComparison.OrdinalIgnoreCase);
            bool auditBookmark = string.Equals(fileName, "security-event-bookmark.json", StringComparison.OrdinalIgnoreCase);
            bool deviceApproval = string.Equals(fileName, "device-approval.json", StringComparison.OrdinalIgnoreCase);
            bool defenderOwnership = string.Equals(fileName, "defender-device-control-ownership.json", StringComparison.OrdinalIgnoreCase);
            if (!serviceContract && !auditReceipt && !auditOwnership && !auditBookmark && !deviceApproval && !defenderOwnership)
            {
                return false;
            }

            try
            {
                RuntimeStateFileSnapshot snapshot;
                if (!backend.TryReadStable(current, fileName, out snapshot) ||
                    serviceContract && !RuntimeStateDocumentValidator.IsCurrentServiceInstallState(
                        fileName, snapshot.Document))
                {
                    return false;
                }
                if (auditReceipt || auditOwnership || auditBookmark || deviceApproval || defenderOwnership) validator.Validate(fileName, snapshot.Document);
                backend.VerifySnapshotFresh(current, snapshot);
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// The file name is used as the diagnostic target, so the persisted report names the
        /// specific entry that blocked the migration.
        /// </summary>
        private RuntimeStateMigrationResult Conflict(string fileName)
        {
            return Fail(RuntimeStateMigrationStatus.Conflict, "冲突检查", fileName,
                "新旧运行状态内容不同，已保留新目录中的外部设置，未覆盖管理员操作。", null,
                "核对该设置后手动处理冲突；旧目录仍完整保留。");
        }

        private RuntimeStateMigrationResult Unauthorized()
        {
            return Fail(RuntimeStateMigrationStatus.Failed, "授权检查", "运行状态迁移",
                "当前授权状态文档无法通过完整性验证，状态迁移已拒绝。", null,
                "保留现有状态，查看完整诊断后联系服务商。");
        }

        /// <summary>
        /// The checks run in order: null or unknown name, then a duplicate name (ignoring case),
        /// then a directory or reparse point. Only the last case throws SecurityException; the
        /// others throw InvalidDataException.
        /// </summary>
        private static void RequireOnlyKnownRegularFiles(IEnumerable<RuntimeStateEntry> entries)
        {
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeStateEntry entry in entries)
            {
                if (entry == null || !RuntimeStatePaths.IsKnownStateFileName(entry.Name))
                {
                    throw new InvalidDataException("旧状态目录包含未识别的文件或目录。");
                }
                if (!seenNames.Add(entry.Name))
                {
                    throw new InvalidDataException("旧状态目录包含重复的状态文件名。");
                }
                if (entry.IsDirectory || entry.IsReparsePoint)
                {
                    throw new System.Security.SecurityException("旧状态目录包含目录或重解析点，迁移已拒绝。");
                }
            }
        }

        /// <summary>
        /// Known state names must be non-directory entries. Apart from those, only the manifest and
        /// active-marker files, the staging directory and, when the flag allows it, the
        /// service-stop journal file are accepted. Reparse points, blank names and duplicates that
        /// differ only in case are always rejected.
        /// </summary>
        private static void RequireSafeCurrentEntries(
            IEnumerable<RuntimeStateEntry> entries, bool allowDurableServiceStopTransaction)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeStateEntry entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Name) || !seen.Add(entry.Name) || entry.IsReparsePoint)
                {
                    throw new System.Security.SecurityException("新运行状态目录包含重复、无效或重解析项目。");
                }
                if (RuntimeStatePaths.IsKnownStateFileName(entry.Name))
                {
                    if (entry.IsDirectory) throw new System.Security.SecurityException("新运行状态文件路径被目录占用。");
                }
                else
                {
                    bool manifest = string.Equals(entry.Name, "runtime-state-migration.json", StringComparison.OrdinalIgnoreCase);
                    bool active = string.Equals(entry.Name, "runtime-state-active.json", StringComparison.OrdinalIgnoreCase);
                    bool staging = string.Equals(entry.Name, ".runtime-state-staging", StringComparison.OrdinalIgnoreCase);
                    bool serviceStop = allowDurableServiceStopTransaction &&
                        string.Equals(entry.Name, "TALRANO_TalveDex_USBRO_MigrationServiceStop.v1.json", StringComparison.OrdinalIgnoreCase);
                    if (!((manifest || active) && !entry.IsDirectory) && !(staging && entry.IsDirectory) &&
                        !(serviceStop && !entry.IsDirectory))
                    {
                        throw new InvalidDataException("新运行状态目录包含未识别项目；已保留外部设置，未覆盖。");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Staging-phase manifest whose MigrationId is derived from both directory
        /// identities and the snapshot list. Callers rebuild it after PrepareStaging, because a
        /// changed current identity changes the id. An empty snapshot list still produces a
        /// manifest with no entries.
        /// </summary>
        private static RuntimeStateMigrationManifest CreateManifest(
            RuntimeStateRootProof legacy, RuntimeStateRootProof current, IEnumerable<RuntimeStateFileSnapshot> sources)
        {
            List<RuntimeStateFileSnapshot> list = new List<RuntimeStateFileSnapshot>(sources);
            RuntimeStateMigrationManifest manifest = new RuntimeStateMigrationManifest();
            manifest.SchemaVersion = 1;
            manifest.MigrationId = RuntimeStateDigest.ComputeManifestIdentity(
                legacy.DirectoryIdentity, current.DirectoryIdentity, list);
            manifest.LegacyRootIdentity = legacy.DirectoryIdentity;
            manifest.LegacyParentIdentity = legacy.ParentIdentity;
            manifest.CurrentRootIdentity = current.DirectoryIdentity;
            manifest.CurrentParentIdentity = current.ParentIdentity;
            manifest.Phase = RuntimeStateMigrationPhase.Staging;
            manifest.Entries = new List<RuntimeStateMigrationManifestEntry>();
            foreach (RuntimeStateFileSnapshot snapshot in list)
            {
                RuntimeStateMigrationManifestEntry entry = new RuntimeStateMigrationManifestEntry();
                entry.FileName = snapshot.FileName;
                entry.Length = snapshot.Length;
                entry.Sha256 = snapshot.Sha256;
                manifest.Entries.Add(entry);
            }
            return manifest;
        }

        /// <summary>
        /// Checks the length first, then the digest, so a short or null read fails without hashing.
        /// The digest comparison is exact and case-sensitive.
        /// </summary>
        private static void RequireContent(RuntimeStateFileSnapshot expected, byte[] actual, string message)
        {
            if (actual == null || actual.Length != expected.Length ||
                !string.Equals(RuntimeStateDigest.Compute(actual), expected.Sha256, StringComparison.Ordinal))
            {
                throw new IOException(message);
            }
        }

        /// <summary>
        /// Builds the diagnostic, including exception details when an exception is present, and
        /// persists it. A persistence failure is attached to the diagnostic instead of thrown, so a
        /// result is always returned unless the persistence failure is critical.
        /// </summary>
        private RuntimeStateMigrationResult Fail(RuntimeStateMigrationStatus status, string stage, string target,
            string detail, Exception exception, string suggestion)
        {
            RuntimeStateMigrationDiagnostic diagnostic = exception == null
                ? new RuntimeStateMigrationDiagnostic(stage, target, detail, string.Empty, suggestion)
                : RuntimeStateMigrationDiagnostic.FromException(stage, target, detail, exception, suggestion);
            try
            {
                backend.PersistDiagnostic(diagnostic);
            }
            catch (Exception persistException)
            {
                if (IsCritical(persistException))
                {
                    throw;
                }
                diagnostic.AttachPersistenceFailure(persistException);
            }
            return new RuntimeStateMigrationResult(status, diagnostic);
        }

        /// <summary>
        /// A blank message falls back to the exception's full type name. The text passes through
        /// DiagnosticReportSanitizer before it reaches the diagnostic detail.
        /// </summary>
        private static string TranslateException(Exception exception)
        {
            if (exception == null)
            {
                return "运行状态迁移失败，原因未知。";
            }
            string message = exception.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = exception.GetType().FullName;
            }
            return DiagnosticReportSanitizer.Sanitize(message);
        }

        /// <summary>
        /// Only these three exception types bypass the result-returning error handling throughout
        /// the coordinator.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException || exception is System.Threading.ThreadAbortException;
        }
    }

    /// <summary>
    /// Proves that no writer is active by reading the status of every installed service whose name
    /// ProductIdentity recognizes. It issues a quiescence proof only when neither the current nor
    /// the legacy service is in a state other than Stopped.
    /// </summary>
    internal sealed class WindowsRuntimeStateWriterQuiescence : IRuntimeStateWriterQuiescence
    {
        private readonly RuntimeStateQuiescenceAuthority authority;

        internal WindowsRuntimeStateWriterQuiescence(RuntimeStateQuiescenceAuthority authority)
        {
            if (authority == null) throw new ArgumentNullException("authority");
            this.authority = authority;
        }

        public RuntimeStateQuiescenceProof ProveStopped()
        {
            Dictionary<string, System.ServiceProcess.ServiceControllerStatus> statuses =
                new Dictionary<string, System.ServiceProcess.ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Each controller is disposed as it is visited, including controllers for services
                // that are not known. Refresh runs before Status is read so that the value is
                // current. Any failure while enumerating becomes a SecurityException, because
                // without statuses nothing can be proven.
                foreach (System.ServiceProcess.ServiceController controller in System.ServiceProcess.ServiceController.GetServices())
                {
                    using (controller)
                    {
                        if (!ProductIdentity.IsKnownServiceName(controller.ServiceName)) continue;
                        controller.Refresh();
                        statuses[controller.ServiceName] = controller.Status;
                    }
                }
            }
            catch (Exception exception)
            {
                ThrowIfCritical(exception);
                throw new System.Security.SecurityException("无法读取后台服务状态，不能证明旧状态目录已停止写入。", exception);
            }

            RequireStopped(statuses, ProductIdentity.CurrentService.ServiceName);
            RequireStopped(statuses, ProductIdentity.LegacyService.ServiceName);
            return authority.Issue();
        }

        /// <summary>
        /// A service that is missing from the dictionary passes, so an uninstalled service counts
        /// as stopped. For example, a known service reported as Running or StopPending throws, and
        /// the message includes the service name and its status.
        /// </summary>
        private static void RequireStopped(
            IDictionary<string, System.ServiceProcess.ServiceControllerStatus> services, string serviceName)
        {
            System.ServiceProcess.ServiceControllerStatus status;
            if (services.TryGetValue(serviceName, out status) &&
                status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(
                    "后台服务仍在运行，无法证明状态目录已停止写入。服务：" + serviceName +
                    "，状态：" + status.ToString() + "。");
            }
        }

        /// <summary>
        /// Lets OutOfMemoryException and StackOverflowException escape unchanged. Other exceptions
        /// are left for the caller to wrap.
        /// </summary>
        private static void ThrowIfCritical(Exception exception)
        {
            if (exception is OutOfMemoryException || exception is StackOverflowException)
            {
                throw exception;
            }
        }
    }

    /// <summary>
    /// Authorizes migration by checking the license-state document. The current root's copy is
    /// preferred, and the legacy copy is used only when the current root has none.
    /// </summary>
    internal sealed class LicenseBoundRuntimeStateMigrationAuthorization : IRuntimeStateMigrationAuthorization
    {
        private readonly IClock clock;
        private readonly IRuntimeStateMigrationBackend backend;
        private readonly ILicenseDataProtector protector;

        internal LicenseBoundRuntimeStateMigrationAuthorization(
            IClock clock, IRuntimeStateMigrationBackend backend)
            : this(clock, backend, new DpapiLicenseDataProtector())
        {
        }

        internal LicenseBoundRuntimeStateMigrationAuthorization(
            IClock clock, IRuntimeStateMigrationBackend backend, ILicenseDataProtector protector)
        {
            if (clock == null) throw new ArgumentNullException("clock");
            if (backend == null) throw new ArgumentNullException("backend");
            if (protector == null) throw new ArgumentNullException("protector");
            this.clock = clock;
            this.backend = backend;
            this.protector = protector;
        }

        /// <summary>
        /// Every path that completes returns true. A rejection shows up as an exception from root
        /// verification, LicenseStateStore.ValidateDocument or the freshness check, which Migrate
        /// turns into a Failed result. When neither root contains the license file, migration is
        /// allowed.
        /// </summary>
        public bool AllowsMigration(RuntimeStateRootProof legacy, RuntimeStateRootProof current)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (current == null) throw new ArgumentNullException("current");
            backend.VerifyRoot(legacy);
            backend.VerifyRoot(current);

            RuntimeStateFileSnapshot snapshot;
            RuntimeStateRootProof sourceRoot = current;
            if (!backend.TryReadStable(current, "license-state.json", out snapshot))
            {
                sourceRoot = legacy;
                if (!backend.TryReadStable(legacy, "license-state.json", out snapshot))
                {
                    return true;
                }
            }
            LicenseStateStore.ValidateDocument(snapshot.Document, protector);
            // Freshness is checked against the root the snapshot was read from. Both roots are
            // then verified again, so the proof callers receive still holds after validation.
            backend.VerifySnapshotFresh(sourceRoot, snapshot);
            backend.VerifyRoot(legacy);
            backend.VerifyRoot(current);
            return true;
        }
    }

    /// <summary>
    /// Adapts LegacyStateSecurityMigrator to the coordinator's preparer interface. Prepare passes
    /// the legacy root path and the known state file names through unchanged.
    /// </summary>
    internal sealed class LegacyStateSecurityPreparer : IRuntimeStateLegacySecurityPreparer
    {
        private readonly LegacyStateSecurityMigrator migrator;

        internal LegacyStateSecurityPreparer(LegacyStateSecurityMigrator migrator)
        {
            if (migrator == null) throw new ArgumentNullException("migrator");
            this.migrator = migrator;
        }

        internal static LegacyStateSecurityPreparer CreateProduction()
        {
            return new LegacyStateSecurityPreparer(LegacyStateSecurityMigrator.CreateProduction());
        }

        public void Prepare(string legacyRoot, string[] knownStateFileNames)
        {
            migrator.MigrateKnownStatePaths(legacyRoot, knownStateFileNames);
        }
    }
}
