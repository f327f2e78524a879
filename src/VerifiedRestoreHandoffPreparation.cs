/*
 * Prepares a verified restore handoff. It checks the request, stages a helper, derives a manifest
 * path from the helper's token, and writes a manifest that records the helper's and token
 * directory's identities. The returned handle then launches the helper with the parent process ID
 * and manifest path, and afterwards writes a parent-ready receipt. If preparation fails, or the
 * handle is aborted before launch, the manifest and the staged helper are both deleted, and a
 * cleanup failure is raised as a SecurityException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal sealed class VerifiedRestoreHandoffPreparation : IRestoreHandoffPreparation
    {
        private readonly IRestoreHelperStager stager;
        private readonly IRestoreHandoffManifestWriter manifestWriter;
        private readonly IRestoreHandoffManifestStore manifestStore;
        private readonly IRestoreHandoffManifestPathProvider paths;
        private readonly IRestoreHandoffProcessLauncher processes;
        private readonly IRestoreParentReadyWriter parentReady;
        private readonly IClock clock;

        internal VerifiedRestoreHandoffPreparation(IRestoreHelperStager stager,
            IRestoreHandoffManifestWriter manifestWriter,
            IRestoreHandoffManifestStore manifestStore,
            IRestoreHandoffManifestPathProvider paths,
            IRestoreHandoffProcessLauncher processes,
            IRestoreParentReadyWriter parentReady,
            IClock clock)
        {
            // All seven collaborators are required; any null among them throws.
            if (stager == null || manifestWriter == null || manifestStore == null || paths == null ||
                processes == null || parentReady == null || clock == null)
            {
                throw new ArgumentNullException("A complete verified handoff preparation is required.");
            }
            this.stager = stager;
            this.manifestWriter = manifestWriter;
            this.manifestStore = manifestStore;
            this.paths = paths;
            this.processes = processes;
            this.parentReady = parentReady;
            this.clock = clock;
        }

        public IPreparedFullRestoreHandoff Prepare(FullRestoreHandoffRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // The request is checked before anything is staged, so a rejected request leaves no
            // files behind.
            DemandRequest(request);
            // Staging happens outside the try, so a failed stage has nothing to clean up.
            var proof = stager.Stage();
            string manifestPath = null;
            bool manifestPublished = false;
            try
            {
                manifestPath = paths.CreatePath(proof.Token);
                var arguments = new RestoreHandoffArguments(request.ParentProcessId, manifestPath);
                // The token that the handoff arguments take from the manifest path must match the
                // staged proof's token exactly; otherwise the manifest would not refer to this
                // helper.
                if (!string.Equals(arguments.Token, proof.Token, StringComparison.Ordinal))
                {
                    throw new SecurityException("The manifest path is not bound to the staged helper.");
                }
                RestoreHandoffManifest manifest = Manifest(request, proof, clock.UtcNow);
                manifestWriter.Save(manifestPath, manifest);
                // Set only after Save returns, so the catch deletes the manifest only once it has
                // been written.
                manifestPublished = true;
                return new Prepared(stager, proof, manifestStore, manifestPath, processes, parentReady,
                    request, clock);
            }
            catch
            {
                // Cleanup tries both deletes, manifest first, and keeps the first failure. A
                // cleanup failure replaces the original exception as a SecurityException;
                // otherwise the original exception is rethrown with its stack intact.
                Exception cleanupFailure = null;
                if (manifestPublished)
                {
                    try { manifestStore.Delete(manifestPath); }
                    catch (Exception failure) { cleanupFailure = failure; }
                }
                try { stager.Delete(proof); }
                catch (Exception failure) { if (cleanupFailure == null) cleanupFailure = failure; }
                if (cleanupFailure != null)
                {
                    throw new SecurityException("Verified handoff preparation cleanup failed.",
                        cleanupFailure);
                }
                throw;
            }
        }

        private static void DemandRequest(FullRestoreHandoffRequest request)
        {
            // Exactly two owned paths are required, the runtime root and the install root, matched
            // ignoring case. The report ID must be the fixed prefix's length plus 32 characters.
            if (request.OwnedPaths.Count != 2 ||
                !Contains(request.OwnedPaths, ProductIdentity.RuntimeRoot) ||
                !Contains(request.OwnedPaths, ProductIdentity.InstallRoot) ||
                request.ReportId.Length != "TALRANO_TalveDex_USBRO_".Length + 32)
            {
                throw new SecurityException("The verified handoff request is invalid.");
            }
            // The 32 characters after the prefix must be lowercase hex, so an uppercase 'A' is
            // rejected.
            var entropy = request.ReportId.Substring("TALRANO_TalveDex_USBRO_".Length);
            for (int index = 0; index < entropy.Length; index++)
            {
                char value = entropy[index];
                if ((value < '0' || value > '9') && (value < 'a' || value > 'f'))
                {
                    throw new SecurityException("The verified handoff report identity is invalid.");
                }
            }
        }

        private static bool Contains(IList<string> values, string expected)
        {
            foreach (string value in values)
            {
                if (string.Equals(value, expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static RestoreHandoffManifest Manifest(FullRestoreHandoffRequest request,
            RestoreHelperProof proof, DateTime utcNow)
        {
            // The owned paths are copied into a new list, so later changes to the request's list
            // do not change the manifest. The creation time comes from the injected clock.
            return new RestoreHandoffManifest
            {
                SchemaVersion = 1,
                ParentProcessId = request.ParentProcessId,
                CreatedUtc = utcNow,
                Token = proof.Token,
                OwnedPaths = new List<string>(request.OwnedPaths),
                ReportId = request.ReportId,
                HelperPath = proof.HelperPath,
                HelperSha256 = proof.Sha256,
                HelperLength = proof.Length,
                HelperProductVersion = proof.ProductVersion,
                HelperVolumeIdentity = proof.VolumeIdentity,
                HelperFileIdentity = proof.HelperIdentity.File,
                TokenDirectory = proof.TokenDirectory,
                TokenDirectoryVolumeIdentity = proof.TokenDirectoryIdentity.Volume,
                TokenDirectoryFileIdentity = proof.TokenDirectoryIdentity.File,
                ParentProcessStartedUtc = request.ParentProcessStartedUtc
            };
        }

        /// <summary>
        /// Tracks three one-way flags: launched, cleaned and ready. Launch must succeed before
        /// MarkParentReady, and cleanup is possible only before launch or when launch fails.
        /// </summary>
        private sealed class Prepared : IPreparedFullRestoreHandoff, IDisposable
        {
            private readonly IRestoreHelperStager stager;
            private readonly RestoreHelperProof proof;
            private readonly IRestoreHandoffManifestStore manifests;
            private readonly string manifestPath;
            private readonly IRestoreHandoffProcessLauncher processes;
            private readonly IRestoreParentReadyWriter parentReady;
            private readonly FullRestoreHandoffRequest request;
            private readonly IClock clock;
            private bool launched;
            private bool cleaned;
            private bool ready;

            internal Prepared(IRestoreHelperStager stager, RestoreHelperProof proof,
                IRestoreHandoffManifestStore manifests, string manifestPath,
                IRestoreHandoffProcessLauncher processes, IRestoreParentReadyWriter parentReady,
                FullRestoreHandoffRequest request, IClock clock)
            {
                this.stager = stager;
                this.proof = proof;
                this.manifests = manifests;
                this.manifestPath = manifestPath;
                this.processes = processes;
                this.parentReady = parentReady;
                this.request = request;
                this.clock = clock;
            }

            public void Launch()
            {
                // Launch runs at most once and never after cleanup.
                if (launched || cleaned)
                {
                    throw new InvalidOperationException("The prepared handoff is no longer launchable.");
                }
                try
                {
                    processes.Start(proof.HelperPath, new[]
                    {
                        "--complete-restore-handoff",
                        request.ParentProcessId.ToString(CultureInfo.InvariantCulture),
                        manifestPath
                    });
                    // Set only after Start returns, so a failed start still counts as unlaunched
                    // and is cleaned up below.
                    launched = true;
                }
                catch
                {
                    Cleanup();
                    throw;
                }
            }

            public void Abort()
            {
                // After a successful launch, Abort does nothing and leaves the manifest and helper
                // in place for the launched process.
                if (!launched)
                {
                    Cleanup();
                }
            }

            public void MarkParentReady()
            {
                // The receipt is written once, and only after a successful launch and before any
                // cleanup.
                if (!launched || cleaned || ready)
                {
                    throw new InvalidOperationException("The handoff is not ready for its parent receipt.");
                }
                parentReady.Save(new RestoreParentReadyReceipt
                {
                    SchemaVersion = 1,
                    Token = proof.Token,
                    ReportId = request.ReportId,
                    ParentProcessId = request.ParentProcessId,
                    ParentProcessStartedUtc = request.ParentProcessStartedUtc,
                    CreatedUtc = clock.UtcNow
                });
                // Set after Save returns, so a failed save can be retried.
                ready = true;
            }

            public void Dispose()
            {
            }

            private void Cleanup()
            {
                // Cleanup runs at most once; later calls return without deleting again.
                if (cleaned)
                {
                    return;
                }
                Exception failure = null;
                try { manifests.Delete(manifestPath); } catch (Exception error) { failure = error; }
                try { stager.Delete(proof); } catch (Exception error) { if (failure == null) failure = error; }
                // Marked cleaned even when a delete failed, so a repeated Abort or Launch does not
                // retry; the first failure is wrapped and thrown.
                cleaned = true;
                if (failure != null)
                {
                    throw new SecurityException("Verified handoff cleanup failed.", failure);
                }
            }
        }
    }
}
