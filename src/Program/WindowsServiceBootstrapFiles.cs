/*
 * Decides whether the service executable at its expected path can be trusted. It also produces,
 * and later re-checks, proofs of which directory and file the service owns so they can be deleted.
 * InspectExecutable observes the file and its parent through the backend and grades the path and
 * binary evidence against ProductIdentity's known binaries, the install-state record, or, for the
 * legacy service, a retired record or fixed version-resource strings. ReadOwnedFilesProof runs the
 * same kind of handle checks, throws SecurityException on any mismatch, and packs the observed
 * identities, hash and link count into a VerifiedOwnedFilesProof. RemoveOwnedFilesExact observes
 * both entries again and deletes them only if every value recorded in that proof still matches.
 */
using System;
using System.Security;
using System.IO;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Serves two roles over the same backend and install-state store: grading an executable for
    /// bootstrap, and building and consuming exact ownership proofs for removal.
    /// </summary>
    internal sealed class WindowsServiceBootstrapFiles : IWindowsServiceBootstrapFiles, IServiceOwnedFilesProofReader
    {
        /// <summary>
        /// These five strings are compared with ordinal, case-sensitive equality against the file's
        /// version-resource fields, so any change in spacing or characters stops a legacy binary
        /// from matching.
        /// </summary>
        private const string LegacyProductName = "USB 只读保护器";
        private const string LegacyCompanyName = "garrelin-基因格授权";
        private const string LegacyFileDescription = "USB 只读保护器";
        private const string LegacyOriginalFilename = "USB只读保护器.exe";
        private const string LegacyInternalName = "USB只读保护器.exe";
        /// <summary>
        /// Fixed installation ids used when ownership is proven from the binary itself rather than
        /// from a stored record; the proof carries them with version 1.
        /// </summary>
        private const string BuiltInLegacyOwnershipId = "8a60255b-9208-4d0c-9cf4-3eb25185c597";
        private const string BuiltInPublishedOwnershipId = "47f379f9-e37e-4a42-98f4-2ae0eb74a65a";
        /// <summary>
        /// Supplies every file and directory observation and performs the exact deletes; all trust
        /// decisions here rest on what it reports.
        /// </summary>
        private readonly IInstalledServiceFileBackend backend;
        /// <summary>
        /// Holds the current install record and, if it also implements
        /// IRetiredLegacyServiceOwnershipVerifier, the retired legacy record.
        /// </summary>
        private readonly IServiceInstallStateStore installState;

        internal WindowsServiceBootstrapFiles(
            IInstalledServiceFileBackend backend,
            IServiceInstallStateStore installState)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            if (installState == null) throw new ArgumentNullException("installState");
            this.backend = backend;
            this.installState = installState;
        }

        /// <summary>
        /// Returns a graded observation rather than throwing for a bad binary; only an identity
        /// that is not one of the shared ProductIdentity instances throws. The first constructor
        /// argument is false only when the file is absent.
        /// </summary>
        public WindowsBootstrapFileObservation InspectExecutable(
            string normalizedExecutablePath,
            KnownServiceIdentity identity)
        {
            // Uses reference identity, so an equal-looking copy of a service identity is rejected
            // here before any file is touched.
            KnownServiceIdentity actual = RequireCanonicalIdentity(identity);
            string expected = new ProductServicePathProvider().GetExpectedExecutablePath(actual);
            // A caller-supplied path that differs from the expected one (case aside) is not
            // observed at all and is reported as uncertain path and untrusted binary.
            if (!String.Equals(normalizedExecutablePath, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new WindowsBootstrapFileObservation(
                    true,
                    null,
                    ServicePathEvidence.Uncertain,
                    ServiceBinaryEvidence.Untrusted
                );
            }

            // A null observation is treated the same as a missing file.
            ServiceFileObservation file = backend.Observe(expected);
            if (file == null || !file.Exists)
            {
                return new WindowsBootstrapFileObservation(
                    false,
                    null,
                    ServicePathEvidence.CanonicalMissing,
                    ServiceBinaryEvidence.Missing
                );
            }

            // The parent directory is observed separately so that the file's recorded parent
            // identity, final path and volume can be checked against it.
            string directoryPath = Path.GetDirectoryName(expected);
            ServiceFileObservation parent = backend.Observe(directoryPath);
            // Any sign that the file is not a plain single-link x64 file sitting directly in the
            // expected, non-reparse directory on the same volume yields Uncertain evidence, not
            // Untrusted, and the hash is still reported.
            if (file.IsDirectory
                || file.IsReparsePoint
                || file.NumberOfLinks != 1
                || !String.Equals(file.FinalPath, expected, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(
                    file.ParentFinalPath,
                    directoryPath,
                    StringComparison.OrdinalIgnoreCase
                )
                || !file.IsX64
                || parent == null
                || !parent.Exists
                || !parent.IsDirectory
                || parent.IsReparsePoint
                || !String.Equals(
                    parent.FinalPath,
                    directoryPath,
                    StringComparison.OrdinalIgnoreCase
                )
                || !String.Equals(
                    parent.VolumeIdentity,
                    file.VolumeIdentity,
                    StringComparison.Ordinal
                )
                || !file.ParentIdentity.Equals(parent.Identity))
            {
                return new WindowsBootstrapFileObservation(
                    true,
                    file.ProductVersion,
                    ServicePathEvidence.Uncertain,
                    ServiceBinaryEvidence.Uncertain,
                    file.Sha256
                );
            }

            // Missing required security on either handle does not make the result uncertain; it
            // makes the binary Untrusted through the match flags below.
            bool handleSafe = parent.HasRequiredSecurity
                && file.HasRequiredSecurity;

            // For the legacy identity the product name must be the legacy one. Any one of three
            // routes then suffices: a known version and hash pair, a retired ownership record for
            // this path and version, or the full set of historical version-resource strings.
            if (actual.IsLegacy)
            {
                bool matches = handleSafe
                    && String.Equals(
                        file.ProductName,
                        LegacyProductName,
                        StringComparison.Ordinal
                    )
                    && (ProductIdentity.IsKnownLegacyServiceBinary(
                            file.ProductVersion, file.Sha256
                        )
                        || MatchesRetiredLegacyOwnership(expected, file)
                        || HasHistoricalLegacyMetadata(file));

                return new WindowsBootstrapFileObservation(
                    true,
                    file.ProductVersion,
                    ServicePathEvidence.CanonicalRegularFile,
                    matches ? ServiceBinaryEvidence.KnownLegacy : ServiceBinaryEvidence.Untrusted,
                    file.Sha256
                );
            }

            // Every non-legacy identity goes through the current-product check: an accepted
            // product name plus either a published version and hash pair or a matching install
            // record.
            bool currentProduct = handleSafe
                && ProductIdentity.IsAcceptedCurrentProductName(
                    file.ProductName
                );
            bool currentMatches = currentProduct
                && (ProductIdentity.IsKnownPublishedCurrentServiceBinary(
                        file.ProductVersion,
                        file.Sha256
                    ) || MatchesCurrentOwnership(expected, file));
            return new WindowsBootstrapFileObservation(
                true,
                file.ProductVersion,
                ServicePathEvidence.CanonicalRegularFile,
                currentMatches
                    ? ServiceBinaryEvidence.KnownCurrent
                    : ServiceBinaryEvidence.Untrusted,
                file.Sha256
            );
        }

        /// <summary>
        /// Requires a structurally valid install record naming the current service, with the exact
        /// path (ordinal, case-sensitive), hash and version of the observed file. A missing store
        /// or a null load gives false.
        /// </summary>
        private bool MatchesCurrentOwnership(
            string expectedPath,
            ServiceFileObservation observation)
        {
            if (!installState.Exists) return false;
            ServiceInstallState state = installState.Load();
            return state != null
                && ServiceInstallStateValidator.GetStructuralError(state) == null
                && String.Equals(
                    state.ServiceName,
                    ProductIdentity.CurrentService.ServiceName,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    state.InstalledExecutablePath,
                    expectedPath,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    state.InstalledSha256,
                    observation.Sha256,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    state.ProductVersion,
                    observation.ProductVersion,
                    StringComparison.Ordinal
                );
        }

        /// <summary>
        /// Unlike the current check, the path comparison here ignores case and no hash is compared;
        /// only the path and version must agree with the retired record.
        /// </summary>
        private bool MatchesRetiredLegacyOwnership(
            string expectedPath,
            ServiceFileObservation observation)
        {
            ServiceInstallState state = LoadRetiredLegacyOwnership();
            return state != null
                && String.Equals(
                    state.InstalledExecutablePath,
                    expectedPath,
                    StringComparison.OrdinalIgnoreCase
                )
                && String.Equals(
                    state.ProductVersion,
                    observation.ProductVersion,
                    StringComparison.Ordinal
                );
        }

        /// <summary>
        /// Returns true only when the hash is 64 lowercase hex characters, the version is in the
        /// known legacy list, and all five version-resource strings equal the legacy constants
        /// exactly.
        /// </summary>
        private static bool HasHistoricalLegacyMetadata(ServiceFileObservation observation)
        {
            return observation != null
                && IsLowerSha256(observation.Sha256)
                && ProductIdentity.IsKnownLegacyServiceFileVersion(observation.ProductVersion)
                && String.Equals(observation.ProductName, LegacyProductName, StringComparison.Ordinal)
                && String.Equals(observation.CompanyName, LegacyCompanyName, StringComparison.Ordinal)
                && String.Equals(
                    observation.OriginalFilename,
                    LegacyOriginalFilename,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    observation.FileDescription,
                    LegacyFileDescription,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    observation.InternalName,
                    LegacyInternalName,
                    StringComparison.Ordinal
                );
        }

        /// <summary>
        /// For example, 64 characters of 0-9 and a-f pass, while the same string with one 'F', or a
        /// 63-character string, returns false.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char item in value)
            {
                if ((item < '0' || item > '9') && (item < 'a' || item > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null both when the store cannot supply a retired record and when the record
        /// fails retired-legacy validation, so callers cannot tell a missing record from an invalid
        /// one.
        /// </summary>
        private ServiceInstallState LoadRetiredLegacyOwnership()
        {
            var reader = installState as IRetiredLegacyServiceOwnershipVerifier;
            ServiceInstallState state = reader == null ? null : reader.LoadRetiredLegacyOwnership();
            return state != null && ServiceInstallStateValidator.GetRetiredLegacyStructuralError(state) == null
                ? state
                : null;
        }

        /// <summary>
        /// Maps the argument onto the same shared instance. Anything other than the three
        /// ProductIdentity service identities throws SecurityException.
        /// </summary>
        private static KnownServiceIdentity RequireCanonicalIdentity(
            KnownServiceIdentity identity)
        {
            if (ReferenceEquals(identity, ProductIdentity.CurrentService))
                return ProductIdentity.CurrentService;
            if (ReferenceEquals(identity, ProductIdentity.LegacyService))
                return ProductIdentity.LegacyService;
            if (ReferenceEquals(identity, ProductIdentity.PreviousCurrentService))
                return ProductIdentity.PreviousCurrentService;
            throw new SecurityException("服务文件检查必须使用共享产品身份。");
        }

        /// <summary>
        /// The service name is matched case-insensitively against the legacy and current names; any
        /// other name throws. Current names are handled entirely by ReadCurrentOwnedFilesProof.
        /// </summary>
        public VerifiedOwnedFilesProof ReadOwnedFilesProof(string serviceName)
        {
            bool isLegacy = String.Equals(
                serviceName,
                ProductIdentity.LegacyService.ServiceName,
                StringComparison.OrdinalIgnoreCase
            );
            if (!isLegacy && !String.Equals(
                    serviceName,
                    ProductIdentity.CurrentService.ServiceName,
                    StringComparison.OrdinalIgnoreCase
                ))
            {
                throw new SecurityException("服务名称不属于本产品。");
            }
            if (!isLegacy) return ReadCurrentOwnedFilesProof();

            ServiceInstallState ownership;
            bool useBuiltInLegacyOwnership = false;
            string executablePath;
            string ownedInstallationId;
            long ownedVersion;
            if (isLegacy)
            {
                // A valid retired record supplies the installation id and version; without one,
                // the built-in legacy id is used with version 1.
                ownership = LoadRetiredLegacyOwnership();
                ProductServicePathProvider paths = new ProductServicePathProvider();
                executablePath = paths.GetExpectedExecutablePath(ProductIdentity.LegacyService);
                ownedInstallationId = ownership == null
                    ? BuiltInLegacyOwnershipId
                    : ownership.InstallationId;
                // Schema versions below 1 are raised to 1. For example, 0 becomes 1 and 3 stays 3.
                ownedVersion = ownership == null ? 1L : Math.Max(1L, ownership.SchemaVersion);
            }
            else
            {
                bool stateExists = installState.Exists;
                ownership = stateExists ? installState.Load() : null;
                if (!stateExists || (ownership != null
                        && ServiceInstallStateValidator.GetRetiredLegacyStructuralError(
                            ownership
                        ) == null))
                {
                    useBuiltInLegacyOwnership = true;
                    ownership = null;
                    executablePath = new ProductServicePathProvider()
                        .GetExpectedExecutablePath(ProductIdentity.CurrentService);
                    ownedInstallationId = BuiltInPublishedOwnershipId;
                    ownedVersion = 1L;
                }
                else
                {
                    executablePath = ownership.InstalledExecutablePath;
                    ownedInstallationId = ownership.InstallationId;
                    ownedVersion = Math.Max(1L, ownership.SchemaVersion);
                }
            }
            if ((!isLegacy && !useBuiltInLegacyOwnership && ownership == null)
                || (ownership != null && (isLegacy
                    ? ServiceInstallStateValidator.GetRetiredLegacyStructuralError(ownership) != null
                    : ServiceInstallStateValidator.GetStructuralError(ownership) != null)))
            {
                throw new SecurityException(isLegacy
                    ? "旧服务文件所有权记录无效。"
                    : "当前服务文件所有权记录无效。");
            }
            // Both entries are observed once here, and the proof returned below is built from
            // these same observations.
            string directoryPath = Path.GetDirectoryName(executablePath);
            ServiceFileObservation directory = backend.Observe(directoryPath);
            ServiceFileObservation file = backend.Observe(executablePath);
            // With no retired record, ownership must be shown by the historical version-resource
            // metadata of the file itself.
            if (isLegacy && ownership == null)
            {
                DemandHistoricalLegacyOwnedObservation(
                    executablePath,
                    directoryPath,
                    directory,
                    file
                );
            }
            else if (useBuiltInLegacyOwnership
                || (!isLegacy && ProductIdentity.IsKnownPublishedCurrentServiceBinary(
                        file == null ? null : file.ProductVersion,
                        file == null ? null : file.Sha256
                    ) && !MatchesOwnershipObservation(ownership, file)))
            {
                ownedInstallationId = BuiltInPublishedOwnershipId;
                ownedVersion = 1L;
                DemandPublishedCurrentOwnedObservation(
                    executablePath,
                    directoryPath,
                    directory,
                    file
                );
            }
            else
            {
                // When a retired legacy record is used, requireRecordedDigest is false, so the
                // hash is not compared with the record; path, version, product name and every
                // handle check still apply.
                DemandOwnedObservation(
                    ownership,
                    directoryPath,
                    directory,
                    file,
                    isLegacy
                        ? LegacyProductName
                        : "数据取证USB只读保护器",
                    !isLegacy
                );
            }
            // directory and file are non-null here because each Demand method above throws when
            // either is null.
            return new VerifiedOwnedFilesProof(
                ownedInstallationId,
                ownedVersion,
                directoryPath,
                executablePath,
                directory.VolumeIdentity,
                directory.Identity.File,
                file.VolumeIdentity,
                file.Identity.File,
                file.Sha256,
                file.ProductVersion,
                directory.HasRequiredSecurity,
                file.HasRequiredSecurity,
                !directory.IsReparsePoint,
                !file.IsReparsePoint,
                file.NumberOfLinks,
                ServiceOwnedFilesProofTrust.VerifiedHandleBound
            );
        }

        /// <summary>
        /// Starts from the expected current path. It switches to the record's path only when a
        /// structurally valid record names an executable whose file name matches
        /// PreviousCurrentService.ExecutableName, case-insensitively.
        /// </summary>
        private VerifiedOwnedFilesProof ReadCurrentOwnedFilesProof()
        {
            string fallbackPath = new ProductServicePathProvider()
                .GetExpectedExecutablePath(ProductIdentity.CurrentService);
            ServiceInstallState retiredCurrent = null;
            if (installState.Exists)
            {
                retiredCurrent = installState.Load();
                if (retiredCurrent != null
                    && ServiceInstallStateValidator.GetStructuralError(retiredCurrent)
                        == null
                    && String.Equals(
                        Path.GetFileName(retiredCurrent.InstalledExecutablePath),
                        ProductIdentity.PreviousCurrentService.ExecutableName,
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    fallbackPath = retiredCurrent.InstalledExecutablePath;
                }
            }

            string directoryPath = Path.GetDirectoryName(fallbackPath);
            ServiceFileObservation directory = backend.Observe(directoryPath);
            ServiceFileObservation file = backend.Observe(fallbackPath);
            // A file whose version and hash are on the published list is proven without the
            // install record and gets the built-in id with version 1.
            if (file != null && file.Exists
                && ProductIdentity.IsKnownPublishedCurrentServiceBinary(
                    file.ProductVersion,
                    file.Sha256
                ))
            {
                DemandPublishedCurrentOwnedObservation(
                    fallbackPath,
                    directoryPath,
                    directory,
                    file
                );
                return CreateOwnedFilesProof(
                    BuiltInPublishedOwnershipId,
                    1L,
                    directoryPath,
                    fallbackPath,
                    directory,
                    file
                );
            }

            // Otherwise the install record is required. DemandOwnedObservation then needs the
            // file's final path to equal the record's path, so a record naming any other location
            // makes this throw.
            if (!installState.Exists)
                throw new SecurityException("当前服务文件所有权记录缺失。");
            ServiceInstallState ownership = installState.Load();
            if (ownership == null
                || ServiceInstallStateValidator.GetStructuralError(ownership) != null)
            {
                throw new SecurityException("当前服务文件所有权记录无效。");
            }
            DemandOwnedObservation(
                ownership,
                directoryPath,
                directory,
                file,
                "数据取证USB只读保护器",
                true
            );
            return CreateOwnedFilesProof(
                ownership.InstallationId,
                Math.Max(1L, ownership.SchemaVersion),
                directoryPath,
                fallbackPath,
                directory,
                file
            );
        }

        /// <summary>
        /// Copies the identities, hash, version, security flags, non-reparse flags and link count
        /// from the two observations; RemoveOwnedFilesExact later compares against exactly these
        /// values.
        /// </summary>
        private static VerifiedOwnedFilesProof CreateOwnedFilesProof(
            string ownershipId,
            long ownershipVersion,
            string directoryPath,
            string executablePath,
            ServiceFileObservation directory,
            ServiceFileObservation file)
        {
            return new VerifiedOwnedFilesProof(
                ownershipId,
                ownershipVersion,
                directoryPath,
                executablePath,
                directory.VolumeIdentity,
                directory.Identity.File,
                file.VolumeIdentity,
                file.Identity.File,
                file.Sha256,
                file.ProductVersion,
                directory.HasRequiredSecurity,
                file.HasRequiredSecurity,
                !directory.IsReparsePoint,
                !file.IsReparsePoint,
                file.NumberOfLinks,
                ServiceOwnedFilesProofTrust.VerifiedHandleBound
            );
        }

        /// <summary>
        /// The evidence record is filled from the file's own hash and version, so those two
        /// comparisons in DemandOwnedObservation always agree. What actually binds here is the
        /// path, product name and handle checks.
        /// </summary>
        private static void DemandHistoricalLegacyOwnedObservation(
            string executablePath,
            string directoryPath,
            ServiceFileObservation directory,
            ServiceFileObservation file)
        {
            if (!HasHistoricalLegacyMetadata(file))
                throw new SecurityException("旧服务文件缺少完整的历史产品身份。");
            ServiceInstallState evidence = new ServiceInstallState();
            evidence.InstalledExecutablePath = executablePath;
            evidence.InstalledSha256 = file.Sha256;
            evidence.ProductVersion = file.ProductVersion;
            DemandOwnedObservation(
                evidence,
                directoryPath,
                directory,
                file,
                LegacyProductName,
                true
            );
        }

        /// <summary>
        /// Refuses any file not on the published version-and-hash list, then applies the same
        /// synthetic-record checks as the historical legacy path under the current product name.
        /// </summary>
        private static void DemandPublishedCurrentOwnedObservation(
            string executablePath,
            string directoryPath,
            ServiceFileObservation directory,
            ServiceFileObservation file)
        {
            if (file == null
                || !ProductIdentity.IsKnownPublishedCurrentServiceBinary(
                    file.ProductVersion,
                    file.Sha256
                ))
            {
                throw new SecurityException("当前服务文件不是已发布的历史版本。");
            }
            ServiceInstallState evidence = new ServiceInstallState();
            evidence.InstalledExecutablePath = executablePath;
            evidence.InstalledSha256 = file.Sha256;
            evidence.ProductVersion = file.ProductVersion;
            DemandOwnedObservation(
                evidence,
                directoryPath,
                directory,
                file,
                "数据取证USB只读保护器",
                true
            );
        }

        /// <summary>
        /// Compares the record with the file's resolved final path, case-insensitively, and with
        /// its hash and version exactly. A null record or null file gives false.
        /// </summary>
        private static bool MatchesOwnershipObservation(
            ServiceInstallState ownership,
            ServiceFileObservation file)
        {
            return ownership != null
                && file != null
                && String.Equals(
                    ownership.InstalledExecutablePath,
                    file.FinalPath,
                    StringComparison.OrdinalIgnoreCase
                )
                && String.Equals(
                    ownership.InstalledSha256,
                    file.Sha256,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    ownership.ProductVersion,
                    file.ProductVersion,
                    StringComparison.Ordinal
                );
        }

        /// <summary>
        /// Observes both entries again and refuses to delete if anything differs from the proof. It
        /// passes the observed identities to the backend, and removes the file before its
        /// containing directory.
        /// </summary>
        public void RemoveOwnedFilesExact(VerifiedOwnedFilesProof proof)
        {
            if (proof == null) throw new ArgumentNullException("proof");
            ServiceFileObservation directory = backend.Observe(proof.DirectoryPath);
            ServiceFileObservation file = backend.Observe(proof.ExecutablePath);
            if (!MatchesProof(proof, directory, file))
                throw new SecurityException("服务文件所有权在清理前已变化。");
            backend.DeleteExact(proof.ExecutablePath, file.Identity);
            backend.DeleteEmptyDirectory(proof.DirectoryPath, directory.Identity);
        }

        /// <summary>
        /// Throws SecurityException unless every handle, path, volume, version and product-name
        /// condition holds; returns nothing on success.
        /// </summary>
        private static void DemandOwnedObservation(
            ServiceInstallState ownership,
            string directoryPath,
            ServiceFileObservation directory,
            ServiceFileObservation file,
            string expectedProductName,
            bool requireRecordedDigest)
        {
            // With the current product's name as the expectation, any name accepted by
            // IsAcceptedCurrentProductName also passes; for the legacy name only an exact match
            // does.
            bool acceptedProduct = String.Equals(
                    file == null ? null : file.ProductName,
                    expectedProductName,
                    StringComparison.Ordinal
                )
                || (String.Equals(
                        expectedProductName,
                        "数据取证USB只读保护器",
                        StringComparison.Ordinal
                    )
                    && ProductIdentity.IsAcceptedCurrentProductName(
                        file == null ? null : file.ProductName
                    ));
            // The file's final path must equal the ownership record's path and its parent must be
            // this very directory, by both final path and identity, on the same volume.
            if (directory == null || file == null
                || !directory.Exists
                || !directory.IsDirectory
                || directory.IsReparsePoint
                || !directory.HasRequiredSecurity
                || !file.Exists
                || file.IsDirectory
                || file.IsReparsePoint
                || !file.HasRequiredSecurity
                || file.NumberOfLinks != 1
                || !file.IsX64
                || !String.Equals(
                    directory.FinalPath,
                    directoryPath,
                    StringComparison.OrdinalIgnoreCase
                )
                || !String.Equals(
                    file.FinalPath,
                    ownership.InstalledExecutablePath,
                    StringComparison.OrdinalIgnoreCase
                )
                || !String.Equals(
                    file.ParentFinalPath,
                    directory.FinalPath,
                    StringComparison.OrdinalIgnoreCase
                )
                || !file.ParentIdentity.Equals(directory.Identity)
                || !String.Equals(
                    directory.VolumeIdentity,
                    file.VolumeIdentity,
                    StringComparison.Ordinal
                )
                || (requireRecordedDigest
                    && !String.Equals(
                        file.Sha256,
                        ownership.InstalledSha256,
                        StringComparison.Ordinal
                    ))
                || !String.Equals(
                    file.ProductVersion,
                    ownership.ProductVersion,
                    StringComparison.Ordinal
                )
                || !acceptedProduct)
            {
                throw new SecurityException("当前服务文件所有权证明不完整。");
            }
        }

        /// <summary>
        /// Unlike DemandOwnedObservation, the link count is compared with the count stored in the
        /// proof rather than with 1, and the product name is not rechecked.
        /// </summary>
        private static bool MatchesProof(
            VerifiedOwnedFilesProof proof,
            ServiceFileObservation directory,
            ServiceFileObservation file)
        {
            return directory != null && file != null
                && directory.Exists
                && directory.IsDirectory
                && !directory.IsReparsePoint
                && directory.HasRequiredSecurity
                && file.Exists
                && !file.IsDirectory
                && !file.IsReparsePoint
                && file.HasRequiredSecurity
                && file.NumberOfLinks == proof.FileLinkCount
                && String.Equals(
                    directory.FinalPath,
                    proof.DirectoryPath,
                    StringComparison.OrdinalIgnoreCase
                )
                && String.Equals(
                    file.FinalPath,
                    proof.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase
                )
                && String.Equals(
                    file.ParentFinalPath,
                    directory.FinalPath,
                    StringComparison.OrdinalIgnoreCase
                )
                && file.ParentIdentity.Equals(directory.Identity)
                && String.Equals(
                    directory.VolumeIdentity,
                    file.VolumeIdentity,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    directory.VolumeIdentity,
                    proof.DirectoryVolumeIdentity,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    directory.Identity.File,
                    proof.DirectoryIdentity,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    file.VolumeIdentity,
                    proof.FileVolumeIdentity,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    file.Identity.File,
                    proof.FileIdentity,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    file.Sha256,
                    proof.Sha256,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    file.ProductVersion,
                    proof.ProductVersion,
                    StringComparison.Ordinal
                );
        }
    }
}
