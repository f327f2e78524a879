/*
 * Blocks service-mode startup while legacy runtime state may still need migration. The string
 * overload builds the file-system backend for the standard roots and delegates to the second
 * overload. That overload decides from the captured root state and throws instead of acting on the
 * state itself.
 */
using System;
using System.Security;

namespace UsbReadOnlyGuard
{
    internal static class RuntimeStateServiceActivationGuard
    {
        internal static void RequireReady(string commonApplicationData)
        {
            string legacyRoot = RuntimeStatePaths.GetLegacyRoot(commonApplicationData);
            string currentRoot = RuntimeStatePaths.GetCurrentRoot(commonApplicationData);
            LegacyStateProofAuthority proofAuthority = new LegacyStateProofAuthority();
            RequireReady(
                new FileSystemRuntimeStateMigrationBackend(legacyRoot, currentRoot, proofAuthority),
                new RuntimeStateDocumentValidator(),
                legacyRoot,
                currentRoot);
        }

        internal static void RequireReady(
            IRuntimeStateMigrationBackend backend,
            IRuntimeStateDocumentValidator validator,
            string legacyRoot,
            string currentRoot)
        {
            if (backend == null) { throw new ArgumentNullException("backend"); }
            if (validator == null) { throw new ArgumentNullException("validator"); }
            if (legacyRoot == null) { throw new ArgumentNullException("legacyRoot"); }
            if (currentRoot == null) { throw new ArgumentNullException("currentRoot"); }
            RuntimeStateRootProof legacy = backend.CaptureRoot(legacyRoot);
            RuntimeStateRootProof current = backend.CaptureRoot(currentRoot);
            // A non-null committed activation migration id counts as a completed migration.
            bool migrated = backend.GetCommittedActivationMigrationId(current, validator) != null;
            // Because the && short-circuits, the current root is enumerated only when it exists;
            // an existing but empty root counts as no current state.
            bool hasCurrentState =
                current.Exists && backend.EnumerateCurrent(current).Length > 0;
            // The start decision itself belongs to the activation policy; a refusal surfaces as a
            // SecurityException.
            if (!RuntimeStateActivationPolicy.CanStartService(
                legacy.Exists,
                hasCurrentState,
                migrated))
            {
                throw new SecurityException(
                    "检测到尚未安全迁移的旧运行状态；服务模式不会自行停止、删除或迁移服务，已拒绝启动。");
            }
        }
    }
}
