using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // Windows file-system side of the runtime-state migration: issues sealed
    // root/staging proofs, reads stable snapshots, stages and commits files into
    // the secure current root, records the manifest and the active marker, and
    // moves the verified legacy root aside.
    internal sealed class FileSystemRuntimeStateMigrationBackend :
        IRuntimeStateMigrationBackend,
        IRuntimeStateDirectoryIdentityProvider,
        IRuntimeStateStagedFileMover,
        IRuntimeStateDirectoryMover
    {
        private const long MaximumDocumentLength = 16L * 1024L * 1024L;
        private const string TemporarySuffix = ".tmp";
        private const string LicenseStateFileName = "license-state.json";
        private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(15);
        private static readonly FileSystemStatePathInspector PathInspector = new FileSystemStatePathInspector();

        private readonly object seal = new object();
        private readonly string legacyRoot;
        private readonly string currentRoot;
        private readonly LegacyStateProofAuthority proofAuthority;
        private readonly LegacyStateSecurityMigrator securityMigrator;

        internal FileSystemRuntimeStateMigrationBackend(
            string legacyRoot,
            string currentRoot,
            LegacyStateProofAuthority proofAuthority)
        {
            if (legacyRoot == null) { throw new ArgumentNullException("legacyRoot"); }
            if (currentRoot == null) { throw new ArgumentNullException("currentRoot"); }
            if (proofAuthority == null) { throw new ArgumentNullException("proofAuthority"); }
            this.legacyRoot = Normalize(legacyRoot);
            this.currentRoot = Normalize(currentRoot);
            if (string.Equals(this.legacyRoot, this.currentRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Legacy and current roots must differ.", "currentRoot");
            }
            this.proofAuthority = proofAuthority;
            this.securityMigrator = LegacyStateSecurityMigrator.CreateProduction();
        }

        public void InitializeCurrentRoot()
        {
            string parent = Path.GetDirectoryName(currentRoot);
            EnsureSecureDirectory(parent, false);
            EnsureSecureDirectory(currentRoot, true);
        }

        public RuntimeStateRootProof CaptureRoot(string path)
        {
            string root = RequireKnownRoot(path);
            RuntimeStateDirectoryObservation directory = Capture(root);
            RuntimeStateDirectoryObservation parent = Capture(Path.GetDirectoryName(root));
            return RuntimeStateRootProof.Issue(
                seal,
                root,
                directory.DirectoryIdentity,
                directory.DirectoryIdentity,
                parent.DirectoryIdentity,
                directory.ObjectIdentity,
                parent.ObjectIdentity,
                directory.Exists,
                directory.IsReparsePoint);
        }

        public void VerifyRoot(RuntimeStateRootProof proof)
        {
            if (proof == null) { throw new ArgumentNullException("proof"); }
            proof.RequireSeal(seal);
            if (proof.IsReparsePoint)
            {
                throw new SecurityException("运行状态根目录是重解析点，迁移已拒绝。");
            }
            RuntimeStateRootProof fresh = CaptureRoot(proof.RequestedPath);
            if (fresh.Exists != proof.Exists ||
                fresh.IsReparsePoint ||
                !SameText(fresh.DirectoryIdentity, proof.DirectoryIdentity) ||
                !SameText(fresh.ParentIdentity, proof.ParentIdentity) ||
                !string.Equals(fresh.DirectoryObjectIdentity, proof.DirectoryObjectIdentity, StringComparison.Ordinal) ||
                !string.Equals(fresh.ParentObjectIdentity, proof.ParentObjectIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("运行状态根目录在验证后发生变化：" + proof.RequestedPath);
            }
        }

        public RuntimeStateEntry[] EnumerateLegacy(RuntimeStateRootProof legacy)
        {
            RequireRoot(legacy, legacyRoot);
            return Enumerate(legacy);
        }

        public RuntimeStateEntry[] EnumerateCurrent(RuntimeStateRootProof current)
        {
            RequireRoot(current, currentRoot);
            return Enumerate(current);
        }

        public bool TryReadStable(
            RuntimeStateRootProof root,
            string fileName,
            out RuntimeStateFileSnapshot snapshot)
        {
            snapshot = null;
            VerifyRoot(root);
            RequireLeaf(fileName);
            if (!root.Exists)
            {
                return false;
            }

            byte[] document;
            string fileIdentity;
            if (!TryReadRegularFile(Path.Combine(root.RequestedPath, fileName), out document, out fileIdentity))
            {
                return false;
            }
            VerifyRoot(root);
            snapshot = RuntimeStateFileSnapshot.Create(
                fileName,
                document,
                root.DirectoryIdentity,
                root.ParentIdentity,
                fileIdentity);
            return true;
        }

        public string GetCommittedActivationMigrationId(
            RuntimeStateRootProof current,
            IRuntimeStateDocumentValidator validator)
        {
            RequireRoot(current, currentRoot);
            if (validator == null) { throw new ArgumentNullException("validator"); }
            VerifyRoot(current);
            if (!current.Exists)
            {
                return null;
            }

            RuntimeStateActiveMarker marker;
            if (!TryReadDocument(
                current,
                RuntimeStatePaths.ActiveMarkerFileName,
                new RuntimeStateActiveMarkerSerializer(),
                RuntimeStateActiveMarkerValidator.GetError,
                out marker))
            {
                return null;
            }

            RuntimeStateMigrationManifest manifest;
            if (!TryReadDocument(
                current,
                RuntimeStatePaths.MigrationManifestFileName,
                new RuntimeStateMigrationManifestSerializer(),
                RuntimeStateMigrationManifestValidator.GetError,
                out manifest))
            {
                throw new InvalidDataException("运行状态启用标记存在，但迁移清单缺失。");
            }
            if (manifest.Phase != RuntimeStateMigrationPhase.Committed ||
                !string.Equals(manifest.MigrationId, marker.MigrationId, StringComparison.Ordinal) ||
                !SameText(manifest.CurrentRootIdentity, current.DirectoryIdentity))
            {
                throw new SecurityException("运行状态启用标记与已提交的迁移清单不一致。");
            }

            foreach (RuntimeStateMigrationManifestEntry entry in manifest.Entries)
            {
                if (string.Equals(entry.FileName, LicenseStateFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                RuntimeStateFileSnapshot snapshot;
                if (TryReadStable(current, entry.FileName, out snapshot))
                {
                    validator.Validate(entry.FileName, snapshot.Document);
                }
            }
            VerifyRoot(current);
            return marker.MigrationId;
        }

        public string GetResumeConflict(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest expected)
        {
            RequireRoot(current, currentRoot);
            RequireManifest(expected);
            VerifyRoot(current);
            if (!current.Exists)
            {
                return null;
            }

            if (EntryExists(Path.Combine(current.RequestedPath, RuntimeStatePaths.ActiveMarkerFileName)))
            {
                return RuntimeStatePaths.ActiveMarkerFileName;
            }

            RuntimeStateMigrationManifest recorded;
            try
            {
                if (TryReadDocument(
                    current,
                    RuntimeStatePaths.MigrationManifestFileName,
                    new RuntimeStateMigrationManifestSerializer(),
                    RuntimeStateMigrationManifestValidator.GetError,
                    out recorded) &&
                    !string.Equals(recorded.MigrationId, expected.MigrationId, StringComparison.Ordinal))
                {
                    return RuntimeStatePaths.MigrationManifestFileName;
                }
            }
            catch (SerializationException)
            {
                return RuntimeStatePaths.MigrationManifestFileName;
            }
            catch (InvalidDataException)
            {
                return RuntimeStatePaths.MigrationManifestFileName;
            }

            string stagingPath = Path.Combine(current.RequestedPath, RuntimeStatePaths.StagingDirectoryName);
            FileAttributes attributes;
            if (!PathInspector.TryGetAttributes(stagingPath, out attributes))
            {
                return null;
            }
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                return RuntimeStatePaths.StagingDirectoryName;
            }
            foreach (string entryPath in Directory.GetFileSystemEntries(stagingPath))
            {
                string name = Path.GetFileName(entryPath);
                if (!IsTemporaryName(name) && FindEntry(expected, name) == null)
                {
                    return name;
                }
            }
            return null;
        }

        public void VerifySnapshotFresh(
            RuntimeStateRootProof root,
            RuntimeStateFileSnapshot snapshot)
        {
            if (snapshot == null) { throw new ArgumentNullException("snapshot"); }
            RuntimeStateFileSnapshot fresh;
            if (!TryReadStable(root, snapshot.FileName, out fresh) ||
                !snapshot.HasSameIdentityAndContent(fresh))
            {
                throw new IOException("状态文件“" + snapshot.FileName + "”在验证后发生变化。");
            }
        }

        public RuntimeStateStagingProof PrepareStaging(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest)
        {
            RequireRoot(current, currentRoot);
            RequireManifest(manifest);
            VerifyRoot(current);
            if (!current.Exists)
            {
                InitializeCurrentRoot();
            }

            string stagingPath = Path.Combine(currentRoot, RuntimeStatePaths.StagingDirectoryName);
            EnsureSecureDirectory(stagingPath, true);
            foreach (string entryPath in Directory.GetFileSystemEntries(stagingPath))
            {
                FileAttributes attributes = File.GetAttributes(entryPath);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    throw new SecurityException("运行状态暂存目录包含目录或重解析点。");
                }
                string name = Path.GetFileName(entryPath);
                if (IsTemporaryName(name) || FindEntry(manifest, name) == null)
                {
                    File.Delete(entryPath);
                }
            }

            RuntimeStateRootProof refreshed = CaptureRoot(currentRoot);
            RuntimeStateDirectoryObservation staging = Capture(stagingPath);
            return RuntimeStateStagingProof.Issue(
                seal,
                refreshed,
                stagingPath,
                staging.DirectoryIdentity,
                staging.ObjectIdentity);
        }

        public void WriteStaged(
            RuntimeStateStagingProof staging,
            RuntimeStateMigrationManifest manifest,
            RuntimeStateFileSnapshot snapshot)
        {
            VerifyStaging(staging);
            RequireManifest(manifest);
            RequireEntry(manifest, snapshot);

            string destination = Path.Combine(staging.StagingPath, snapshot.FileName);
            string temporary = Path.Combine(
                staging.StagingPath,
                snapshot.FileName + "." + Guid.NewGuid().ToString("N") + TemporarySuffix);
            bool created = false;
            try
            {
                using (FileStream stream = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    created = true;
                    PathInspector.SetFileSecurity(temporary, SecureStateFile.CreateRequiredSecurity());
                    stream.Write(snapshot.Document, 0, snapshot.Document.Length);
                    stream.Flush(true);
                }
                if (RegularFileExists(destination))
                {
                    File.Replace(temporary, destination, null);
                }
                else
                {
                    File.Move(temporary, destination);
                }
                created = false;
            }
            finally
            {
                if (created)
                {
                    try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            VerifyStaging(staging);
        }

        public byte[] ReadStaged(
            RuntimeStateStagingProof staging,
            RuntimeStateMigrationManifest manifest,
            string fileName)
        {
            VerifyStaging(staging);
            RequireManifest(manifest);
            RequireLeaf(fileName);
            if (FindEntry(manifest, fileName) == null)
            {
                throw new InvalidDataException("暂存文件不在迁移清单中：" + fileName);
            }
            byte[] document;
            string identity;
            if (!TryReadRegularFile(Path.Combine(staging.StagingPath, fileName), out document, out identity))
            {
                throw new FileNotFoundException("暂存文件不存在。", fileName);
            }
            VerifyStaging(staging);
            return document;
        }

        public void CommitStaged(
            RuntimeStateStagingProof staging,
            RuntimeStateMigrationManifest manifest,
            RuntimeStateFileSnapshot snapshot)
        {
            VerifyStaging(staging);
            RequireManifest(manifest);
            RequireEntry(manifest, snapshot);
            RequireRecordedManifest(staging.CurrentRoot, manifest);

            MoveExact(
                Path.Combine(staging.StagingPath, snapshot.FileName),
                Path.Combine(currentRoot, snapshot.FileName),
                staging.StagingObjectIdentity,
                staging.CurrentRoot.DirectoryObjectIdentity,
                snapshot);
            VerifyRoot(staging.CurrentRoot);
        }

        public void MoveExact(
            string sourcePath,
            string destinationPath,
            string expectedSourceParentObjectIdentity,
            string expectedDestinationParentObjectIdentity,
            RuntimeStateFileSnapshot snapshot)
        {
            if (snapshot == null) { throw new ArgumentNullException("snapshot"); }
            RequireParent(sourcePath, expectedSourceParentObjectIdentity);
            RequireParent(destinationPath, expectedDestinationParentObjectIdentity);
            if (EntryExists(destinationPath))
            {
                throw new IOException("新运行状态目录中已存在同名文件，未覆盖：" + snapshot.FileName);
            }
            RequireContent(sourcePath, snapshot);
            File.Move(sourcePath, destinationPath);
            securityMigrator.MigrateFile(destinationPath);
            SecureStateFile.ValidateRequiredSecurity(PathInspector.GetFileSecurity(destinationPath));
            RequireParent(destinationPath, expectedDestinationParentObjectIdentity);
            RequireContent(destinationPath, snapshot);
        }

        public void WriteManifest(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest)
        {
            RequireRoot(current, currentRoot);
            RequireManifest(manifest);
            VerifyRoot(current);
            CreateManifestFile().Save(manifest, "manifest");
            VerifyRoot(current);
        }

        public void MarkActive(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest)
        {
            RequireRoot(current, currentRoot);
            RequireManifest(manifest);
            if (manifest.Phase != RuntimeStateMigrationPhase.Committed)
            {
                throw new InvalidOperationException("只有已提交的迁移清单可以启用新运行状态。");
            }
            VerifyRoot(current);
            RequireRecordedManifest(current, manifest);

            List<string> existing = new List<string>();
            foreach (RuntimeStateEntry entry in Enumerate(current))
            {
                if (!entry.IsDirectory && RuntimeStatePaths.IsKnownStateFileName(entry.Name))
                {
                    existing.Add(entry.Name);
                }
            }
            string missing = RuntimeStateActivationReceiptPolicy.GetMissingExpectedFile(manifest, existing);
            if (missing != null)
            {
                throw new IOException("迁移清单中的状态文件尚未提交，不能启用新运行状态：" + missing);
            }

            CreateMarkerFile().Save(new RuntimeStateActiveMarker
            {
                SchemaVersion = RuntimeStateActiveMarker.CurrentSchemaVersion,
                MigrationId = manifest.MigrationId,
                ActivatedUtc = DateTime.UtcNow
            }, "marker");
            TryRemoveStaging();
            VerifyRoot(current);
        }

        public bool TryQuarantineLegacy(VerifiedLegacyStateProof proof)
        {
            proofAuthority.Verify(proof);
            string destination = Path.Combine(
                Path.GetDirectoryName(legacyRoot),
                RuntimeStatePaths.LegacyRootName + ".migrated-" + proof.ManifestIdentity.Substring(0, 16));
            if (EntryExists(destination))
            {
                return false;
            }
            try
            {
                MoveExact(proof, destination);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }

        public void MoveExact(VerifiedLegacyStateProof proof, string destinationPath)
        {
            if (destinationPath == null) { throw new ArgumentNullException("destinationPath"); }
            proofAuthority.Verify(proof);
            proof.Consume();
            RuntimeStateRootProof legacy = CaptureRoot(legacyRoot);
            if (!legacy.Exists ||
                legacy.IsReparsePoint ||
                !SameText(legacy.DirectoryIdentity, proof.RootIdentity) ||
                !SameText(legacy.ParentIdentity, proof.ParentIdentity) ||
                !string.Equals(legacy.DirectoryObjectIdentity, proof.RootObjectIdentity, StringComparison.Ordinal) ||
                !string.Equals(legacy.ParentObjectIdentity, proof.ParentObjectIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("旧运行状态目录在迁移提交后发生变化，未隔离。");
            }

            Directory.Move(legacyRoot, destinationPath);
            RuntimeStateDirectoryObservation moved = Capture(destinationPath);
            if (!moved.Exists ||
                !string.Equals(moved.ObjectIdentity, proof.RootObjectIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("隔离后的旧运行状态目录身份不一致。");
            }
        }

        public void PersistDiagnostic(RuntimeStateMigrationDiagnostic diagnostic)
        {
            if (diagnostic == null) { throw new ArgumentNullException("diagnostic"); }
            DiagnosticFailure failure = diagnostic.Failure ?? new DiagnosticFailure(
                "USB-STATE-MIGRATION",
                diagnostic.Stage,
                diagnostic.Target,
                DateTime.UtcNow,
                diagnostic.Detail + " 建议：" + diagnostic.Suggestion,
                string.Empty,
                new DiagnosticAttempt[0]);
            new DiagnosticReportStore().Write(failure);
        }

        public RuntimeStateDirectoryObservation Capture(string path)
        {
            string fullPath = Normalize(path);
            string identity = SecureAtomicStateFile<object>.GetStableDirectoryIdentity(fullPath);
            FileAttributes attributes;
            if (!PathInspector.TryGetAttributes(fullPath, out attributes))
            {
                return new RuntimeStateDirectoryObservation(fullPath, identity, string.Empty, false, false);
            }
            if ((attributes & FileAttributes.Directory) == 0)
            {
                throw new IOException("运行状态路径不是目录：" + fullPath);
            }
            return new RuntimeStateDirectoryObservation(
                fullPath,
                identity,
                OpenObjectIdentity(fullPath),
                true,
                (attributes & FileAttributes.ReparsePoint) != 0);
        }

        private RuntimeStateEntry[] Enumerate(RuntimeStateRootProof root)
        {
            VerifyRoot(root);
            if (!root.Exists)
            {
                return new RuntimeStateEntry[0];
            }
            List<RuntimeStateEntry> entries = new List<RuntimeStateEntry>();
            foreach (string entryPath in Directory.GetFileSystemEntries(root.RequestedPath))
            {
                FileAttributes attributes = File.GetAttributes(entryPath);
                entries.Add(new RuntimeStateEntry(
                    Path.GetFileName(entryPath),
                    (attributes & FileAttributes.Directory) != 0,
                    (attributes & FileAttributes.ReparsePoint) != 0));
            }
            entries.Sort(delegate(RuntimeStateEntry left, RuntimeStateEntry right)
            {
                return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });
            VerifyRoot(root);
            return entries.ToArray();
        }

        private bool TryReadDocument<T>(
            RuntimeStateRootProof root,
            string fileName,
            IStateDocumentSerializer<T> serializer,
            Func<T, string> validate,
            out T value) where T : class
        {
            value = null;
            RuntimeStateFileSnapshot snapshot;
            if (!TryReadStable(root, fileName, out snapshot))
            {
                return false;
            }
            using (MemoryStream stream = new MemoryStream(snapshot.Document, false))
            {
                value = serializer.Read(stream);
            }
            string error = validate(value);
            if (error != null)
            {
                throw new SerializationException(error);
            }
            return true;
        }

        private void RequireRecordedManifest(RuntimeStateRootProof current, RuntimeStateMigrationManifest manifest)
        {
            RuntimeStateMigrationManifest recorded;
            if (!TryReadDocument(
                current,
                RuntimeStatePaths.MigrationManifestFileName,
                new RuntimeStateMigrationManifestSerializer(),
                RuntimeStateMigrationManifestValidator.GetError,
                out recorded) ||
                !string.Equals(recorded.MigrationId, manifest.MigrationId, StringComparison.Ordinal) ||
                recorded.Phase != manifest.Phase)
            {
                throw new SecurityException("已记录的迁移清单与当前迁移不一致。");
            }
        }

        private void RequireParent(string path, string expectedObjectIdentity)
        {
            RuntimeStateDirectoryObservation parent = Capture(Path.GetDirectoryName(Normalize(path)));
            if (!parent.Exists || parent.IsReparsePoint ||
                !string.Equals(parent.ObjectIdentity, expectedObjectIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("状态文件所在目录在验证后发生变化：" + path);
            }
        }

        private static void RequireContent(string path, RuntimeStateFileSnapshot snapshot)
        {
            byte[] document;
            string identity;
            if (!TryReadRegularFile(path, out document, out identity) ||
                document.Length != snapshot.Length ||
                !string.Equals(RuntimeStateDigest.Compute(document), snapshot.Sha256, StringComparison.Ordinal))
            {
                throw new IOException("状态文件摘要或长度不一致：" + snapshot.FileName);
            }
        }

        private void VerifyStaging(RuntimeStateStagingProof staging)
        {
            if (staging == null) { throw new ArgumentNullException("staging"); }
            staging.RequireSeal(seal);
            RequireRoot(staging.CurrentRoot, currentRoot);
            VerifyRoot(staging.CurrentRoot);
            RuntimeStateDirectoryObservation observed = Capture(staging.StagingPath);
            if (!observed.Exists ||
                observed.IsReparsePoint ||
                !SameText(observed.DirectoryIdentity, staging.StagingFinalPath) ||
                !string.Equals(observed.ObjectIdentity, staging.StagingObjectIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("运行状态暂存目录在验证后发生变化。");
            }
        }

        private void EnsureSecureDirectory(string path, bool requireStateSecurity)
        {
            FileAttributes attributes;
            if (!PathInspector.TryGetAttributes(path, out attributes))
            {
                Directory.CreateDirectory(path, SecureStateDirectory.CreateRequiredSecurity());
                attributes = File.GetAttributes(path);
            }
            if ((attributes & FileAttributes.Directory) == 0)
            {
                throw new IOException("运行状态路径不是目录：" + path);
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new SecurityException("运行状态目录不能是重解析点：" + path);
            }
            if (requireStateSecurity)
            {
                securityMigrator.MigrateDirectory(path);
                SecureStateDirectory.ValidateRequiredSecurity(PathInspector.GetDirectorySecurity(path));
            }
        }

        private void TryRemoveStaging()
        {
            string stagingPath = Path.Combine(currentRoot, RuntimeStatePaths.StagingDirectoryName);
            try
            {
                FileAttributes attributes;
                if (!PathInspector.TryGetAttributes(stagingPath, out attributes) ||
                    (attributes & (FileAttributes.ReparsePoint)) != 0 ||
                    (attributes & FileAttributes.Directory) == 0)
                {
                    return;
                }
                foreach (string entryPath in Directory.GetFileSystemEntries(stagingPath))
                {
                    string name = Path.GetFileName(entryPath);
                    FileAttributes entry = File.GetAttributes(entryPath);
                    if ((entry & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                        (!IsTemporaryName(name) && !RuntimeStatePaths.IsKnownStateFileName(name)))
                    {
                        return;
                    }
                    File.Delete(entryPath);
                }
                Directory.Delete(stagingPath, false);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private SecureAtomicStateFile<RuntimeStateMigrationManifest> CreateManifestFile()
        {
            return new SecureAtomicStateFile<RuntimeStateMigrationManifest>(
                currentRoot,
                RuntimeStatePaths.MigrationManifestFileName,
                "runtime-state-migration.",
                true,
                new RuntimeStateMigrationManifestSerializer(),
                new FileAtomicStateCommitter(),
                RuntimeStateMigrationManifestValidator.GetError,
                MutexTimeout);
        }

        private SecureAtomicStateFile<RuntimeStateActiveMarker> CreateMarkerFile()
        {
            return new SecureAtomicStateFile<RuntimeStateActiveMarker>(
                currentRoot,
                RuntimeStatePaths.ActiveMarkerFileName,
                "runtime-state-active.",
                true,
                new RuntimeStateActiveMarkerSerializer(),
                new FileAtomicStateCommitter(),
                RuntimeStateActiveMarkerValidator.GetError,
                MutexTimeout);
        }

        private static bool TryReadRegularFile(string path, out byte[] document, out string fileIdentity)
        {
            document = null;
            fileIdentity = null;
            FileAttributes attributes;
            if (!PathInspector.TryGetAttributes(path, out attributes))
            {
                return false;
            }
            if ((attributes & FileAttributes.Directory) != 0)
            {
                throw new IOException("状态文件路径被目录占用：" + Path.GetFileName(path));
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new SecurityException("状态文件不能是重解析点：" + Path.GetFileName(path));
            }

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > MaximumDocumentLength)
                {
                    throw new InvalidDataException("状态文件过大：" + Path.GetFileName(path));
                }
                fileIdentity = HandleIdentity(stream.SafeFileHandle);
                byte[] buffer = new byte[stream.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int read = stream.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0)
                    {
                        throw new IOException("状态文件在读取时被截断：" + Path.GetFileName(path));
                    }
                    offset += read;
                }
                if (stream.ReadByte() != -1)
                {
                    throw new IOException("状态文件在读取时发生变化：" + Path.GetFileName(path));
                }
                document = buffer;
            }
            return true;
        }

        private static string OpenObjectIdentity(string path)
        {
            using (SafeFileHandle handle = FileNativeMethods.OpenHandle(
                path,
                FileNativeMethods.FileReadAttributes,
                FileNativeMethods.FileShareRead | FileNativeMethods.FileShareWrite | FileNativeMethods.FileShareDelete,
                FileNativeMethods.OpenExisting,
                FileNativeMethods.FileFlagBackupSemantics | FileNativeMethods.FileFlagOpenReparsePoint))
            {
                if (handle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "无法打开运行状态目录以验证身份：" + path);
                }
                return HandleIdentity(handle);
            }
        }

        private static string HandleIdentity(SafeFileHandle handle)
        {
            FileNativeMethods.ByHandleFileInformation information;
            if (!FileNativeMethods.GetFileInformationByHandle(handle, out information))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取文件系统对象身份。");
            }
            return information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":" +
                information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture) +
                information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture);
        }

        private static bool EntryExists(string path)
        {
            FileAttributes attributes;
            return PathInspector.TryGetAttributes(path, out attributes);
        }

        private static bool RegularFileExists(string path)
        {
            FileAttributes attributes;
            if (!PathInspector.TryGetAttributes(path, out attributes))
            {
                return false;
            }
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new SecurityException("暂存文件路径不是普通文件：" + Path.GetFileName(path));
            }
            return true;
        }

        private static bool IsTemporaryName(string name)
        {
            if (name == null || !name.EndsWith(TemporarySuffix, StringComparison.Ordinal))
            {
                return false;
            }
            string withoutSuffix = name.Substring(0, name.Length - TemporarySuffix.Length);
            int dot = withoutSuffix.LastIndexOf('.');
            Guid parsed;
            return dot > 0 &&
                RuntimeStatePaths.IsKnownStateFileName(withoutSuffix.Substring(0, dot)) &&
                Guid.TryParseExact(withoutSuffix.Substring(dot + 1), "N", out parsed);
        }

        private static RuntimeStateMigrationManifestEntry FindEntry(
            RuntimeStateMigrationManifest manifest,
            string fileName)
        {
            foreach (RuntimeStateMigrationManifestEntry entry in manifest.Entries)
            {
                if (string.Equals(entry.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }
            return null;
        }

        private static void RequireEntry(RuntimeStateMigrationManifest manifest, RuntimeStateFileSnapshot snapshot)
        {
            if (snapshot == null) { throw new ArgumentNullException("snapshot"); }
            RuntimeStateMigrationManifestEntry entry = FindEntry(manifest, snapshot.FileName);
            if (entry == null ||
                entry.Length != snapshot.Length ||
                !string.Equals(entry.Sha256, snapshot.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("状态文件与迁移清单不一致：" + snapshot.FileName);
            }
        }

        private static void RequireManifest(RuntimeStateMigrationManifest manifest)
        {
            string error = RuntimeStateMigrationManifestValidator.GetError(manifest);
            if (error != null)
            {
                throw new InvalidDataException(error);
            }
        }

        private static void RequireLeaf(string fileName)
        {
            if (!SecureAtomicStateFile<object>.IsCanonicalWindowsLeafName(fileName))
            {
                throw new ArgumentException("State file name is invalid.", "fileName");
            }
        }

        private static void RequireRoot(RuntimeStateRootProof proof, string expectedRoot)
        {
            if (proof == null) { throw new ArgumentNullException("proof"); }
            if (!string.Equals(proof.RequestedPath, expectedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("运行状态根目录证明指向了错误的目录。");
            }
        }

        private string RequireKnownRoot(string path)
        {
            if (path == null) { throw new ArgumentNullException("path"); }
            string fullPath = Normalize(path);
            if (string.Equals(fullPath, legacyRoot, StringComparison.OrdinalIgnoreCase))
            {
                return legacyRoot;
            }
            if (string.Equals(fullPath, currentRoot, StringComparison.OrdinalIgnoreCase))
            {
                return currentRoot;
            }
            throw new SecurityException("只允许访问已知的运行状态根目录。");
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A runtime-state path is required.", "path");
            }
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool SameText(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}
