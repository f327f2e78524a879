/*
 * Claims a signed restore manifest by moving it to a .processing sibling under a cross-process
 * gate, and later re-opens, deletes or archives that claimed file. Claim, Inspect, Recover and
 * Retire each take a lease from the gate, refuse one that is missing, not acquired or abandoned,
 * and dispose it in a finally block. Before any file is used, DemandManifestFile requires a
 * single-link regular file with the required security, a real identity, and a final path equal to
 * the expected one. Moves and deletes pass the observed identity, and moved files are observed
 * again to confirm that identity survived.
 */
using System;
using System.Security;

namespace UsbReadOnlyGuard;

internal sealed class RestoreHandoffManifestClaimer
    : IRestoreHandoffManifestClaimer, IRestoreHandoffRecoveryClaimer
{
    internal const string ClaimMutexName =
        @"Global\SelmeVan.UsbReadOnlyGuard.FullRestoreClaim.v1";

    private readonly IProtectionOperationGate gate;
    private readonly IInstalledServiceFileBackend files;
    private readonly IRestoreHandoffManifestStore manifests;

    internal RestoreHandoffManifestClaimer(
        IProtectionOperationGate gate,
        IInstalledServiceFileBackend files,
        IRestoreHandoffManifestStore manifests)
    {
        if (gate == null || files == null || manifests == null)
        {
            throw new ArgumentNullException("A complete restore claim composition is required.");
        }
        this.gate = gate;
        this.files = files;
        this.manifests = manifests;
    }

    /// <summary>
    /// Claims the manifest by moving it to path + .processing. The target must be observable and
    /// absent, so a second claim of the same manifest fails. The move is bound to the observed
    /// identity, and the moved file must keep that identity before its manifest is loaded and
    /// matched to the command's token and parent id.
    /// </summary>
    public RestoreHandoffClaim Claim(RestoreHandoffArguments arguments)
    {
        if (arguments == null)
        {
            throw new ArgumentNullException("arguments");
        }

        // A lease that is missing, not acquired or abandoned is disposed if present, and the claim
        // is refused.
        IProtectionOperationLease lease = gate.TryAcquire();
        if (lease == null || !lease.Acquired || lease.WasAbandoned)
        {
            if (lease != null)
            {
                lease.Dispose();
            }
            throw new SecurityException("The restore claim gate is unavailable.");
        }

        try
        {
            string signed = arguments.SignedManifestPath;
            string processing = signed + ".processing";
            ServiceFileObservation before = files.Observe(signed);
            DemandManifestFile(before, signed);
            ServiceFileObservation processingBefore = files.Observe(processing);
            // A null observation is rejected as well as an existing file, so an unobservable
            // target never counts as free.
            if (processingBefore == null || processingBefore.Exists)
            {
                throw new SecurityException("The restore handoff was already claimed.");
            }

            files.MoveExact(signed, before.Identity, processing);
            ServiceFileObservation after = files.Observe(processing);
            DemandManifestFile(after, processing);
            if (!after.Identity.Equals(before.Identity))
            {
                throw new SecurityException("The claimed manifest identity changed.");
            }

            // The manifest is loaded from the moved file, so what is parsed is the file whose
            // identity was just checked.
            RestoreHandoffManifest manifest = manifests.Load(processing);
            if (manifest == null ||
                !string.Equals(manifest.Token, arguments.Token, StringComparison.Ordinal) ||
                manifest.ParentProcessId != arguments.ParentProcessId)
            {
                throw new SecurityException("The claimed manifest does not match its command.");
            }

            return new RestoreHandoffClaim(processing, after.Identity, manifest);
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Uses the same gate and file proof as Claim but leaves the file in place. It returns the
    /// path, identity and manifest that the caller later compares with the claim.
    /// </summary>
    public RestoreHandoffPreclaim Inspect(RestoreHandoffArguments arguments)
    {
        if (arguments == null)
        {
            throw new ArgumentNullException("arguments");
        }

        IProtectionOperationLease lease = gate.TryAcquire();
        if (lease == null || !lease.Acquired || lease.WasAbandoned)
        {
            if (lease != null)
            {
                lease.Dispose();
            }
            throw new SecurityException("The restore preclaim gate is unavailable.");
        }

        try
        {
            string signed = arguments.SignedManifestPath;
            ServiceFileObservation observation = files.Observe(signed);
            DemandManifestFile(observation, signed);
            RestoreHandoffManifest manifest = manifests.Load(signed);
            if (manifest == null ||
                !string.Equals(manifest.Token, arguments.Token, StringComparison.Ordinal) ||
                manifest.ParentProcessId != arguments.ParentProcessId)
            {
                throw new SecurityException("The restore manifest does not match its command.");
            }

            return new RestoreHandoffPreclaim(signed, observation.Identity, manifest);
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Deletes the claimed file only if it still passes the file proof and has the identity
    /// recorded at claim time; DeleteExact also receives that identity.
    /// </summary>
    public void Delete(RestoreHandoffClaim claim)
    {
        if (claim == null)
        {
            throw new ArgumentNullException("claim");
        }

        ServiceFileObservation observation = files.Observe(claim.ProcessingPath);
        DemandManifestFile(observation, claim.ProcessingPath);
        if (!observation.Identity.Equals(claim.ProcessingIdentity))
        {
            throw new SecurityException("The claimed manifest identity changed.");
        }
        files.DeleteExact(claim.ProcessingPath, claim.ProcessingIdentity);
    }

    /// <summary>
    /// Re-opens a kept .processing file. Only the token is matched here; RunRecovered takes the
    /// parent id from the manifest itself.
    /// </summary>
    public RestoreHandoffClaim Recover(RestoreHandoffRecoveryCandidate candidate)
    {
        if (candidate == null)
        {
            throw new ArgumentNullException("candidate");
        }

        IProtectionOperationLease lease = gate.TryAcquire();
        if (lease == null || !lease.Acquired || lease.WasAbandoned)
        {
            if (lease != null)
            {
                lease.Dispose();
            }
            throw new SecurityException("The restore recovery claim gate is unavailable.");
        }

        try
        {
            ServiceFileObservation observation = files.Observe(candidate.ProcessingPath);
            DemandManifestFile(observation, candidate.ProcessingPath);
            RestoreHandoffManifest manifest = manifests.Load(candidate.ProcessingPath);
            if (manifest == null ||
                !string.Equals(manifest.Token, candidate.Token, StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The retained restore claim does not match its token.");
            }

            return new RestoreHandoffClaim(
                candidate.ProcessingPath, observation.Identity, manifest);
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Archives a kept claim by moving it to path + .retired. The archive name must be free, and
    /// the moved file must keep the observed identity.
    /// </summary>
    public void Retire(RestoreHandoffRecoveryCandidate candidate)
    {
        if (candidate == null)
        {
            throw new ArgumentNullException("candidate");
        }

        IProtectionOperationLease lease = gate.TryAcquire();
        if (lease == null || !lease.Acquired || lease.WasAbandoned)
        {
            if (lease != null)
            {
                lease.Dispose();
            }
            throw new SecurityException("The restore retirement claim gate is unavailable.");
        }

        try
        {
            ServiceFileObservation observation = files.Observe(candidate.ProcessingPath);
            DemandManifestFile(observation, candidate.ProcessingPath);
            string archived = candidate.ProcessingPath + ".retired";
            ServiceFileObservation archiveBefore = files.Observe(archived);
            if (archiveBefore == null || archiveBefore.Exists)
            {
                throw new SecurityException(
                    "The retained restore archive path is occupied.");
            }
            files.MoveExact(
                candidate.ProcessingPath, observation.Identity, archived);
            ServiceFileObservation archiveAfter = files.Observe(archived);
            DemandManifestFile(archiveAfter, archived);
            if (!archiveAfter.Identity.Equals(observation.Identity))
            {
                throw new SecurityException(
                    "The retained restore archive identity changed.");
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// The file proof required before any use. The observation must exist and be a regular file
    /// rather than a directory or reparse point. It must have exactly one link, carry the required
    /// security, have a non-default identity, and resolve to the expected path, ignoring case. For
    /// example, a hard-linked manifest with NumberOfLinks 2 fails.
    /// </summary>
    private static void DemandManifestFile(
        ServiceFileObservation value,
        string expectedPath)
    {
        if (value == null ||
            !value.Exists ||
            value.IsDirectory ||
            value.IsReparsePoint ||
            value.NumberOfLinks != 1 ||
            !value.HasRequiredSecurity ||
            value.Identity.Equals(default(ServiceFileIdentity)) ||
            !string.Equals(value.FinalPath, expectedPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new SecurityException("The restore manifest file proof is invalid.");
        }
    }
}
