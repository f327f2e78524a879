/*
 * Checks how a full-restore result becomes a view model for the result dialog. A partial result
 * with a launched helper shows Busy with pending exit. A result with an audit conflict shows Error
 * and keeps the program open. A result with no stage evidence is an Error even when Completed is
 * set. Items are looked up by their display names, so those names are part of what these tests pin
 * down.
 */
using System;
using System.Linq;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class FullRestoreResultPresenterTests
    {
        /// <summary>
        /// Builds the state the coordinator leaves after launching the helper: current service
        /// deleted, legacy service missing, policy and transaction state deleted, and both roots
        /// deferred.
        /// </summary>
        private static FullRestoreResult HandoffLaunched()
        {
            var result = new FullRestoreResult { Partial = true, LastStage = FullRestoreStage.HandoffLaunched, HandoffPrepared = true, AuditAttempted = true, AuditPolicyOutcome = RestoreOutcome.Restored };
            result.Services.Add(new FullRestoreServiceResult(ProductIdentity.CurrentService.ServiceName, FullRestoreServiceDisposition.Deleted, null));
            result.Services.Add(new FullRestoreServiceResult(ProductIdentity.LegacyService.ServiceName, FullRestoreServiceDisposition.Missing, null));
            result.DeletedTargets.Add("device-policy");
            result.DeletedTargets.Add("transaction-state");
            result.DeferredTargets.Add("runtime-root");
            result.DeferredTargets.Add("install-root");
            return result;
        }

        [Fact]
        public void PartialResultWithLaunchedHandoffAsksTheUserToExitAndShowsFilesPendingExit()
        {
            FullRestoreResultViewModel model = FullRestoreResultPresenter.Create(HandoffLaunched());

            Assert.Equal(FullRestoreVisualState.Busy, model.VisualState);
            Assert.True(model.HandoffPending);
            // With the handoff pending, pressing OK on the dialog leads to exiting the
            // application.
            Assert.True(FullRestoreResultDialogPolicy.ShouldExitApplication(model, System.Windows.Forms.DialogResult.OK));
            // Deferred install files show as PendingExit. A missing legacy service beside a
            // deleted current one still counts as Restored, and the report item is Preserved.
            Assert.Equal(FullRestoreUiItemStatus.PendingExit, model.Items.Single(item => item.Name == "安装文件").Status);
            Assert.Equal(FullRestoreUiItemStatus.Restored, model.Items.Single(item => item.Name == "后台服务").Status);
            Assert.Equal(FullRestoreUiItemStatus.Preserved, model.Items.Single(item => item.Name == "恢复报告").Status);
        }

        [Fact]
        public void FailedResultStaysInTheProgramAndNamesTheFailedStepWithItsCode()
        {
            // LastStage stops at HandoffPrepared with an audit-conflict issue, matching what the
            // coordinator leaves when the audit conflict aborts the handoff.
            var result = new FullRestoreResult { Partial = true, LastStage = FullRestoreStage.HandoffPrepared, HandoffPrepared = true, AuditAttempted = true, AuditPolicyOutcome = RestoreOutcome.Conflict };
            result.DeferredTargets.Add("runtime-root");
            result.DeferredTargets.Add("install-root");
            result.Issues.Add(new FullRestoreIssue("TALRANO-FULL-RESTORE-AUDIT-CONFLICT", "audit-policy", null));

            FullRestoreResultViewModel model = FullRestoreResultPresenter.Create(result);

            Assert.Equal(FullRestoreVisualState.Error, model.VisualState);
            Assert.False(model.ExitApplication);
            Assert.Equal("完全恢复未全部完成", model.Title);
            // Deferred install files that were never handed off show as Incomplete rather than
            // pending. The conflicting audit policy shows as Preserved.
            Assert.Equal(FullRestoreUiItemStatus.Incomplete, model.Items.Single(item => item.Name == "安装文件").Status);
            Assert.Equal(FullRestoreUiItemStatus.Preserved, model.Items.Single(item => item.Name == "审计策略").Status);
            Assert.Contains("TALRANO-FULL-RESTORE-AUDIT-CONFLICT", model.TechnicalDetail);
        }

        [Fact]
        public void ResultWithoutStageEvidenceIsNeverShownAsSuccess()
        {
            // Completed alone, with no stage, targets or services, must not read as success; every
            // item falls back to Incomplete.
            FullRestoreResultViewModel model = FullRestoreResultPresenter.Create(new FullRestoreResult { Completed = true });

            Assert.Equal(FullRestoreVisualState.Error, model.VisualState);
            Assert.All(model.Items, item => Assert.Equal(FullRestoreUiItemStatus.Incomplete, item.Status));
        }
    }
}
