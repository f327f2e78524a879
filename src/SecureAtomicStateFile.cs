/*
 * Keeps one T document in a file in a local directory, reading it through a serializer and
 * replacing it via a temporary file that a committer moves over the destination. The constructor
 * pins the canonical directory to a volume-GUID identity, which is rechecked whenever the lock is
 * taken and before each save. Instance operations run as delegates inside WithLock, which holds
 * one or two named global mutexes; the NoLock helpers assume that lock is already held. Path
 * checks reject reparse points and non-canonical names, and with enforcement on, ACLs are migrated
 * and validated along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Each instance is bound to one destination file, and every field is readonly and set once in
    /// the last constructor; coordination between instances and processes goes through the named
    /// mutexes.
    /// </summary>
    internal sealed class SecureAtomicStateFile<T>
    {
        /// <summary>
        /// Fixed ending of every temporary name this class generates or accepts;
        /// IsControlledTemporaryFileName requires it right after the 32-character GUID text.
        /// </summary>
        private const string TemporarySuffix = ".tmp";
        private readonly string directory;
        /// <summary>
        /// Volume-GUID path of the directory captured at construction;
        /// VerifyStableDirectoryIdentity compares fresh resolutions against it, so a path that
        /// later resolves to a different volume or final path fails.
        /// </summary>
        private readonly string directoryIdentity;
        private readonly string destinationPath;
        private readonly string temporaryPrefix;
        /// <summary>
        /// Selects ACL-bearing creation for the mutexes and for a missing state directory, and on
        /// its own turns security enforcement on.
        /// </summary>
        private readonly bool secureDirectory;
        private readonly IStateDocumentSerializer<T> serializer;
        private readonly IAtomicStateCommitter committer;
        private readonly Func<T, string> validator;
        private readonly TimeSpan mutexTimeout;
        /// <summary>
        /// One or two names sorted ordinally; WithLockCore waits on them in this order, so two
        /// instances sharing both names take them in the same order instead of each holding one
        /// while waiting for the other.
        /// </summary>
        private readonly string[] mutexNames;
        /// <summary>
        /// Null unless a distinct compatibility name was given; that name is the one mutex whose
        /// ACL WithLockCore does not read back and validate.
        /// </summary>
        private readonly string compatibilityMutexName;
        /// <summary>
        /// Produces the leaf name of each save's temporary file; whatever it returns must pass
        /// IsControlledTemporaryFileName or the save fails before any file is created.
        /// </summary>
        private readonly Func<string> temporaryFileNameFactory;
        /// <summary>
        /// Optional test on leaf names in the directory; when it is null, no stale temporary
        /// cleanup runs anywhere in the class.
        /// </summary>
        private readonly Func<string, bool> staleTemporaryFilePredicate;
        private readonly IStatePathInspector pathInspector;
        private readonly IStateSecurityProvider securityProvider;
        private readonly LegacyStateSecurityMigrator legacySecurityMigrator;
        private readonly IStateDirectoryIdentityResolver identityResolver;
        /// <summary>
        /// True when secureDirectory is set or a security provider was passed explicitly; a
        /// provider picked only by fallback in the constructor does not turn it on.
        /// </summary>
        private readonly bool enforceStateSecurity;

        /// <summary>
        /// These convenience overloads each fill trailing arguments with defaults (null factories,
        /// a file system inspector, per-file mutex naming, no explicit provider, compatibility name
        /// or resolver) and forward down the chain to the fifteen-argument constructor that does
        /// the work.
        /// </summary>
        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                null,
                null,
                new FileSystemStatePathInspector())
        {
        }

        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                temporaryFileNameFactory,
                staleTemporaryFilePredicate,
                new FileSystemStatePathInspector())
        {
        }

        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate,
            IStatePathInspector pathInspector)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                temporaryFileNameFactory,
                staleTemporaryFilePredicate,
                pathInspector,
                false)
        {
        }

        /// <summary>
        /// Passing true for useDirectoryOnlyMutexName makes every file in the same directory share
        /// one lock instead of one lock per file name.
        /// </summary>
        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate,
            IStatePathInspector pathInspector,
            bool useDirectoryOnlyMutexName)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                temporaryFileNameFactory,
                staleTemporaryFilePredicate,
                pathInspector,
                useDirectoryOnlyMutexName,
                null,
                null)
        {
        }

        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate,
            IStatePathInspector pathInspector,
            bool useDirectoryOnlyMutexName,
            IStateSecurityProvider securityProvider)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                temporaryFileNameFactory,
                staleTemporaryFilePredicate,
                pathInspector,
                useDirectoryOnlyMutexName,
                securityProvider,
                null)
        {
        }

        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate,
            IStatePathInspector pathInspector,
            bool useDirectoryOnlyMutexName,
            string compatibilityMutexName)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                temporaryFileNameFactory,
                staleTemporaryFilePredicate,
                pathInspector,
                useDirectoryOnlyMutexName,
                null,
                compatibilityMutexName)
        {
        }

        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate,
            IStatePathInspector pathInspector,
            bool useDirectoryOnlyMutexName,
            IStateSecurityProvider securityProvider,
            string compatibilityMutexName)
            : this(
                directory,
                fileName,
                temporaryPrefix,
                secureDirectory,
                serializer,
                committer,
                validator,
                mutexTimeout,
                temporaryFileNameFactory,
                staleTemporaryFilePredicate,
                pathInspector,
                useDirectoryOnlyMutexName,
                securityProvider,
                compatibilityMutexName,
                null)
        {
        }

        /// <summary>
        /// All arguments are validated before any field is set, and the directory is canonicalized
        /// before its identity is resolved, so every later path and mutex name derives from the
        /// canonical spelling.
        /// </summary>
        internal SecureAtomicStateFile(
            string directory,
            string fileName,
            string temporaryPrefix,
            bool secureDirectory,
            IStateDocumentSerializer<T> serializer,
            IAtomicStateCommitter committer,
            Func<T, string> validator,
            TimeSpan mutexTimeout,
            Func<string> temporaryFileNameFactory,
            Func<string, bool> staleTemporaryFilePredicate,
            IStatePathInspector pathInspector,
            bool useDirectoryOnlyMutexName,
            IStateSecurityProvider securityProvider,
            string compatibilityMutexName,
            IStateDirectoryIdentityResolver identityResolver)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("State directory is required.", "directory");
            }

            // File name and prefix are checked as bare leaf text, so names such as "..\x" or "a\b"
            // are refused before any path is built.
            ValidateCanonicalWindowsLeafName(fileName, "fileName");
            ValidateTemporaryPrefix(temporaryPrefix, "temporaryPrefix");
            if (serializer == null)
            {
                throw new ArgumentNullException("serializer");
            }
            if (committer == null)
            {
                throw new ArgumentNullException("committer");
            }
            if (validator == null)
            {
                throw new ArgumentNullException("validator");
            }
            if (pathInspector == null)
            {
                throw new ArgumentNullException("pathInspector");
            }
            // Zero, negative or over int.MaxValue millisecond timeouts are refused, keeping each
            // WaitOne duration and the int cast in CreateMutexTimeoutException in range; the upper
            // bound is about 24.8 days.
            if (mutexTimeout <= TimeSpan.Zero
                || mutexTimeout.TotalMilliseconds > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    "mutexTimeout",
                    "Mutex timeout must be positive and bounded.");
            }

            this.directory = CanonicalizeDirectory(directory);
            this.identityResolver = identityResolver
                ?? new FileSystemDirectoryIdentityResolver();
            // Resolution happens once through the injected resolver; if the directory does not
            // exist yet, the default resolver builds the identity from the nearest existing
            // ancestor plus the missing names.
            this.directoryIdentity = this.identityResolver.Resolve(this.directory);
            if (string.IsNullOrWhiteSpace(this.directoryIdentity))
            {
                throw new System.Security.SecurityException(
                    "State directory identity is invalid.");
            }
            // The destination is built only through CombineValidatedLeaf, which confirms its
            // parent is exactly the canonical directory.
            this.destinationPath = CombineValidatedLeaf(this.directory, fileName);
            this.temporaryPrefix = temporaryPrefix;
            this.secureDirectory = secureDirectory;
            this.serializer = serializer;
            this.committer = committer;
            this.validator = validator;
            this.mutexTimeout = mutexTimeout;
            // The default factory yields prefix, 32 lowercase hex digits and ".tmp", a shape
            // IsControlledTemporaryFileName accepts.
            this.temporaryFileNameFactory =
                temporaryFileNameFactory ?? CreateUniqueTemporaryFileName;
            this.staleTemporaryFilePredicate = staleTemporaryFilePredicate;
            this.pathInspector = pathInspector;
            // Provider fallback order is the explicit argument, then the path inspector if it also
            // implements IStateSecurityProvider, then a new FileSystemStatePathInspector; the
            // migrator gets the same inspector and provider, so it sees the same file system view.
            this.securityProvider = securityProvider
                ?? pathInspector as IStateSecurityProvider
                ?? new FileSystemStatePathInspector();
            this.legacySecurityMigrator = new LegacyStateSecurityMigrator(
                pathInspector,
                this.securityProvider,
                new WindowsAdministrativeIdentity());
            // Reads the securityProvider argument, not the field, so a provider obtained only by
            // fallback leaves enforcement off unless secureDirectory is true.
            this.enforceStateSecurity = secureDirectory
                || securityProvider != null;
            // The per-file key appends a NUL and the upper-cased file name to the identity; NUL
            // cannot appear in a validated file name, so the boundary between identity and name is
            // unambiguous. ComputeMutexName upper-cases the whole key again.
            string canonicalMutexName = useDirectoryOnlyMutexName
                ? ComputeMutexName(directoryIdentity)
                : ComputeMutexName(directoryIdentity + "\0" + fileName.ToUpperInvariant());
            // An empty, whitespace or identical compatibility name collapses to a single mutex, so
            // one kernel object is not waited on twice.
            if (string.IsNullOrWhiteSpace(compatibilityMutexName)
                || string.Equals(
                    canonicalMutexName,
                    compatibilityMutexName,
                    StringComparison.Ordinal))
            {
                this.mutexNames = new[] { canonicalMutexName };
                this.compatibilityMutexName = null;
            }
            else
            {
                this.mutexNames = new[] { canonicalMutexName, compatibilityMutexName };
                // After sorting, the canonical name may be first or second; compatibilityMutexName
                // is stored separately so the ACL exemption follows the name, not the array index.
                Array.Sort(
                    this.mutexNames,
                    StringComparer.Ordinal);
                this.compatibilityMutexName = compatibilityMutexName;
            }
        }

        /// <summary>
        /// Returns false for an absent directory, but throws instead of returning false when the
        /// directory or file is a reparse point, the wrong kind of entry, or fails ACL validation.
        /// </summary>
        internal bool Exists
        {
            get
            {
                return WithLock(delegate
                {
                    if (!DirectoryEntryExists())
                    {
                        return false;
                    }

                    VerifyDirectoryForOperation();
                    return RegularFileExists(destinationPath);
                });
            }
        }

        internal T Load()
        {
            // Throws when the directory or file is missing; TryLoad and LoadOrCreate are the
            // members that treat absence as a normal outcome.
            return WithLock(LoadNoLock);
        }

        /// <summary>
        /// loadedValue is set inside the locked delegate and copied to the out parameter
        /// afterwards, because C# does not allow an out parameter to be captured by an anonymous
        /// method.
        /// </summary>
        internal bool TryLoad(out T value)
        {
            T loadedValue = default(T);
            bool loaded = WithLock(delegate
            {
                if (!DirectoryEntryExists())
                {
                    return false;
                }

                VerifyDirectoryForOperation();
                if (!RegularFileExists(destinationPath))
                {
                    // A missing destination is also the point where leftovers are cleared, so
                    // temporaries matched by the predicate are deleted even during a read.
                    CleanupExplicitStaleTemporaryFiles();
                    return false;
                }

                loadedValue = LoadNoLock();
                return true;
            });

            value = loaded ? loadedValue : default(T);
            return loaded;
        }

        internal void Save(T value)
        {
            Save(value, "value");
        }

        /// <summary>
        /// valueParameterName is used only as the parameter name on the ArgumentNullException or
        /// ArgumentException raised for a null or invalid value, letting a caller report its own
        /// argument name.
        /// </summary>
        internal void Save(T value, string valueParameterName)
        {
            if (string.IsNullOrWhiteSpace(valueParameterName))
            {
                throw new ArgumentException("Value parameter name is required.", "valueParameterName");
            }

            WithLock(delegate
            {
                SaveNoLock(value, valueParameterName);
                return true;
            });
        }

        /// <summary>
        /// Check and create happen under one lock, so callers sharing this lock that race on a
        /// missing file produce one saved value, and the later caller loads what the first wrote.
        /// </summary>
        internal T LoadOrCreate(Func<T> create)
        {
            if (create == null)
            {
                throw new ArgumentNullException("create");
            }

            return WithLock(delegate
            {
                // A missing directory skips straight to create; SaveNoLock creates the directory
                // afterwards.
                if (DirectoryEntryExists())
                {
                    VerifyDirectoryForOperation();
                    if (RegularFileExists(destinationPath))
                    {
                        return LoadNoLock();
                    }
                }

                T created = create();
                // A null from the factory is reported with parameter name "create" and nothing is
                // written.
                RequireNonNull(created, "create");
                SaveNoLock(created, "value");
                return created;
            });
        }

        /// <summary>
        /// Gives caller code the same lock, identity check and legacy migration as the built-in
        /// operations, and its I/O, access and security exceptions are rewritten by WithLock like
        /// theirs.
        /// </summary>
        internal TResult ExecuteLocked<TResult>(Func<TResult> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            return WithLock(action);
        }

        /// <summary>
        /// Read-modify-write under one lock: the file must already exist because LoadNoLock throws
        /// otherwise, the callback result must be non-null, and it passes through the same
        /// validator and temporary-file commit as Save.
        /// </summary>
        internal T Update(Func<T, T> update)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            return WithLock(delegate
            {
                T currentValue = LoadNoLock();
                T updatedValue = update(currentValue);
                RequireNonNull(updatedValue, "update");
                SaveNoLock(updatedValue, "value");
                return updatedValue;
            });
        }

        /// <summary>
        /// Idempotent delete: an absent directory or destination counts as success, while a
        /// destination that is a directory or reparse point still throws.
        /// </summary>
        internal void Delete()
        {
            WithLock(delegate
            {
                if (!DirectoryEntryExists())
                {
                    return true;
                }

                VerifyDirectoryForOperation();
                EnsureDestinationIsNotReparsePoint();

                // Not-found exceptions are swallowed so a file missing at this point does not fail
                // the call; stale temporaries are then cleaned.
                try
                {
                    File.Delete(destinationPath);
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                CleanupExplicitStaleTemporaryFiles();

                return true;
            });
        }

        /// <summary>
        /// Conditional delete: the current value is loaded and validated under the lock and removed
        /// only if canDelete approves it, so no other holder of the lock can change the file
        /// between the check and the delete.
        /// </summary>
        internal void Delete(Func<T, bool> canDelete)
        {
            if (canDelete == null)
            {
                throw new ArgumentNullException("canDelete");
            }

            WithLock(delegate
            {
                T currentValue = LoadNoLock();
                if (!canDelete(currentValue))
                {
                    throw new InvalidOperationException(
                        "The state changed before it could be deleted.");
                }

                VerifyDirectoryForOperation();
                EnsureDestinationIsNotReparsePoint();

                // Here a vanished file means the approved state no longer applies, so not-found is
                // reported as the same InvalidOperationException as a rejected check.
                try
                {
                    File.Delete(destinationPath);
                }
                catch (FileNotFoundException)
                {
                    throw new InvalidOperationException(
                        "The state changed before it could be deleted.");
                }
                catch (DirectoryNotFoundException)
                {
                    throw new InvalidOperationException(
                        "The state changed before it could be deleted.");
                }
                CleanupExplicitStaleTemporaryFiles();

                return true;
            });
        }

        /// <summary>
        /// Static form of the per-file mutex name for callers without an instance; it uses the file
        /// system resolver, so it equals an instance's name only when that instance used the
        /// default resolver and per-file naming.
        /// </summary>
        internal static string GetMutexName(string directory, string fileName)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            ValidateCanonicalWindowsLeafName(fileName, "fileName");
            string canonicalKey = GetStableDirectoryIdentity(directory).ToUpperInvariant()
                + "\0" + fileName.ToUpperInvariant();
            return ComputeMutexName(canonicalKey);
        }

        /// <summary>
        /// Directory-wide name, matching instances built with useDirectoryOnlyMutexName and the
        /// default resolver.
        /// </summary>
        internal static string GetDirectoryMutexName(string directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            return ComputeMutexName(GetStableDirectoryIdentity(directory));
        }

        /// <summary>
        /// Applies the same canonicalization as the constructor, so relative, short-name or
        /// trailing-slash spellings of one directory give the same identity.
        /// </summary>
        internal static string GetStableDirectoryIdentity(string directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            return ResolveStableDirectoryIdentity(CanonicalizeDirectory(directory));
        }

        /// <summary>
        /// The key is upper-cased, UTF-8 encoded and hashed with SHA-256, then written as 64
        /// lowercase hex digits after the Global\ prefix, a 94-character name that is the same in
        /// every session and for any casing of the path.
        /// </summary>
        private static string ComputeMutexName(string canonicalDirectoryAndFile)
        {
            string canonicalKey = canonicalDirectoryAndFile.ToUpperInvariant();
            byte[] hashInput = Encoding.UTF8.GetBytes(canonicalKey);
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(hashInput);
            }

            StringBuilder name = new StringBuilder(@"Global\UsbReadOnlyGuard.State.");
            foreach (byte value in hash)
            {
                name.Append(value.ToString("x2"));
            }

            return name.ToString();
        }

        /// <summary>
        /// Each mapped exception keeps its type but gets a fixed message, and the original message,
        /// which may contain a path, is not passed on. The two not-found types must be caught
        /// before IOException, their base; timeout, argument, invalid-operation and serialization
        /// exceptions pass through unchanged.
        /// </summary>
        private TResult WithLock<TResult>(Func<TResult> action)
        {
            try
            {
                return WithLockCore(action);
            }
            catch (FileNotFoundException)
            {
                throw new FileNotFoundException("State file does not exist.");
            }
            catch (DirectoryNotFoundException)
            {
                throw new DirectoryNotFoundException("State directory does not exist.");
            }
            catch (UnauthorizedAccessException)
            {
                throw new UnauthorizedAccessException("State file access was denied.");
            }
            catch (System.Security.SecurityException)
            {
                throw new System.Security.SecurityException("State file security validation failed.");
            }
            catch (IOException)
            {
                throw new IOException("State file operation failed.");
            }
        }

        /// <summary>
        /// Works in three phases: open or create every named mutex, validating ACLs when
        /// secureDirectory is set; wait on them in array order against one shared deadline; then
        /// recheck the directory identity and migrate legacy ACLs before running action. The
        /// finally block releases only mutexes actually held.
        /// </summary>
        private TResult WithLockCore<TResult>(Func<TResult> action)
        {
            Mutex[] mutexes = new Mutex[mutexNames.Length];
            bool[] acquired = new bool[mutexNames.Length];
            try
            {
                for (int index = 0; index < mutexNames.Length; index++)
                {
                    string mutexName = mutexNames[index];
                    // Without secureDirectory the mutex is opened or created with default security
                    // and its ACL is not checked.
                    if (!secureDirectory)
                    {
                        mutexes[index] = new Mutex(false, mutexName);
                    }
                    else
                    {
                        bool createdNew;

                        try
                        {
                            // The required ACL only shapes a newly created object; an existing
                            // mutex of that name keeps its own ACL, which is why the ACL is read
                            // back below. Any non-fatal failure becomes SecurityException.
                            mutexes[index] = new Mutex(
                                false,
                                mutexName,
                                out createdNew,
                                SecureStateMutex.CreateRequiredSecurity());
                        }
                        catch (Exception exception)
                        {
                            if (exception is OutOfMemoryException
                                || exception is StackOverflowException
                                || exception is ThreadAbortException)
                            {
                                throw;
                            }

                            throw new System.Security.SecurityException(
                                "State mutex security could not be established.");
                        }

                        // The compatibility name skips read-back validation; every canonical name
                        // must pass ValidateRequiredSecurity before any wait starts.
                        if (!string.Equals(
                            mutexName,
                            compatibilityMutexName,
                            StringComparison.Ordinal))
                        {
                            MutexSecurity mutexSecurity;
                            try
                            {
                                mutexSecurity =
                                    mutexes[index].GetAccessControl();
                            }
                            catch (Exception exception)
                            {
                                if (exception is OutOfMemoryException
                                    || exception is StackOverflowException
                                    || exception is ThreadAbortException)
                                {
                                    throw;
                                }

                                throw new System.Security.SecurityException(
                                    "State mutex security could not be verified.");
                            }
                            SecureStateMutex.ValidateRequiredSecurity(mutexSecurity);
                        }
                    }
                }

                // One stopwatch spans all waits, so the total wait stays within mutexTimeout. With
                // 5000 ms and two mutexes, if the first wait takes 3200 ms the second may wait
                // about 1800 ms; a remainder of zero or less fails before waiting.
                Stopwatch timeout = Stopwatch.StartNew();
                for (int index = 0; index < mutexes.Length; index++)
                {
                    double remainingMilliseconds = mutexTimeout.TotalMilliseconds
                        - timeout.Elapsed.TotalMilliseconds;
                    if (remainingMilliseconds <= 0)
                    {
                        throw CreateMutexTimeoutException();
                    }

                    try
                    {
                        acquired[index] = mutexes[index].WaitOne(
                            TimeSpan.FromMilliseconds(remainingMilliseconds));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex has still been acquired by this thread, so it is
                        // marked acquired and released in finally like any other.
                        acquired[index] = true;
                    }
                    if (!acquired[index])
                    {
                        throw CreateMutexTimeoutException();
                    }
                }

                // Runs on every acquisition, even when the directory is missing, since the
                // resolver then works from the nearest existing ancestor; migration runs only when
                // enforcing and the directory exists.
                VerifyStableDirectoryIdentity();
                if (enforceStateSecurity && DirectoryEntryExists())
                {
                    legacySecurityMigrator.MigrateDirectory(directory);
                }

                return action();
            }
            finally
            {
                // Reverse order mirrors the wait order; only mutexes whose wait succeeded are
                // released, but every created one is disposed, including those created before a
                // later creation or wait failed.
                for (int index = mutexes.Length - 1; index >= 0; index--)
                {
                    if (acquired[index])
                    {
                        mutexes[index].ReleaseMutex();
                    }
                    if (mutexes[index] != null)
                    {
                        mutexes[index].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The cast stays in range because the constructor caps mutexTimeout at int.MaxValue
        /// milliseconds; fractions are truncated, so 1500.7 ms is reported as 1500.
        /// </summary>
        private TimeoutException CreateMutexTimeoutException()
        {
            return new TimeoutException(
                string.Format(
                    "Timed out after {0} ms waiting for the state file lock.",
                    (int)mutexTimeout.TotalMilliseconds));
        }

        /// <summary>
        /// Expects the lock to be held; a missing directory raises DirectoryNotFoundException and a
        /// missing file raises FileNotFoundException from the FileStream constructor, both
        /// rewritten by WithLock.
        /// </summary>
        private T LoadNoLock()
        {
            RequireDirectory();
            VerifyDirectoryForOperation();
            EnsureDestinationIsNotReparsePoint();
            // FileShare.Read lets other readers open the file but refuses writers while this
            // stream is open.
            using (FileStream stream = new FileStream(
                destinationPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                T value = serializer.Read(stream);
                RequireNonNull(value, "serializer");
                // The validator returns null for an acceptable value and a message otherwise; on
                // load a rejected value becomes SerializationException, while SaveNoLock reports
                // the same message as ArgumentException.
                string validationMessage = validator(value);
                if (validationMessage != null)
                {
                    throw new SerializationException(validationMessage);
                }

                return value;
            }
        }

        /// <summary>
        /// Validation runs before any disk access, so a rejected value leaves the directory
        /// untouched. Then the directory is prepared and verified, leftovers are cleaned, a new
        /// temporary file is written and flushed, and only then does the committer replace the
        /// destination.
        /// </summary>
        private void SaveNoLock(T value, string valueParameterName)
        {
            RequireNonNull(value, valueParameterName);
            string validationMessage = validator(value);
            if (validationMessage != null)
            {
                throw new ArgumentException(validationMessage, valueParameterName);
            }

            EnsureDirectoryForSave();
            CleanupExplicitStaleTemporaryFiles();
            string creatingPath = CreateTemporaryPath();
            bool temporaryCreated = false;

            try
            {
                // CreateNew fails if the name already exists, so a collision cannot overwrite
                // another file; WriteThrough together with Flush(true) pushes the bytes to disk
                // before the committer moves the file.
                using (FileStream stream = new FileStream(
                    creatingPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    // Set only after the stream constructor succeeded, so the catch block does not
                    // delete a file this call did not create.
                    temporaryCreated = true;
                    if (enforceStateSecurity)
                    {
                        // The required ACL is applied and read back while the file is still empty
                        // and exclusively open, before any serialized data is written.
                        SetFileSecuritySafely(
                            creatingPath,
                            SecureStateFile.CreateRequiredSecurity());
                        SecureStateFile.ValidateRequiredSecurity(
                            GetFileSecuritySafely(creatingPath));
                    }

                    serializer.Write(stream, value);
                    stream.Flush(true);
                }

                // RegularFileExists also rejects a directory or reparse point at the destination
                // and validates its ACL, so the committer is told to overwrite only a checked
                // regular file.
                bool overwriteExisting = RegularFileExists(destinationPath);
                committer.Commit(creatingPath, destinationPath, overwriteExisting);
            }
            catch
            {
                // Best-effort removal of this call's own temporary file; the original exception is
                // rethrown whether or not the delete works.
                if (temporaryCreated)
                {
                    TryDeleteOwnTemporaryFile(creatingPath);
                }

                throw;
            }
        }

        /// <summary>
        /// A prefix of "state-" yields "state-", 32 hex digits and ".tmp", 42 characters in all.
        /// </summary>
        private string CreateUniqueTemporaryFileName()
        {
            return temporaryPrefix + Guid.NewGuid().ToString("N") + TemporarySuffix;
        }

        private string CreateTemporaryPath()
        {
            string fileName = temporaryFileNameFactory();
            if (!IsControlledTemporaryFileName(fileName))
            {
                throw new InvalidOperationException(
                    "Temporary file name is invalid.");
            }

            return CombineValidatedLeaf(directory, fileName);
        }

        /// <summary>
        /// Accepts only names shaped like CreateUniqueTemporaryFileName output for this prefix, so
        /// a custom factory cannot direct the write to an arbitrary name.
        /// </summary>
        private bool IsControlledTemporaryFileName(string fileName)
        {
            if (!IsCanonicalWindowsLeafName(fileName)
                || !fileName.StartsWith(temporaryPrefix, StringComparison.Ordinal)
                || !fileName.EndsWith(TemporarySuffix, StringComparison.Ordinal)
                || fileName.Length <= temporaryPrefix.Length + TemporarySuffix.Length)
            {
                return false;
            }

            int guidLength = fileName.Length
                - temporaryPrefix.Length
                - TemporarySuffix.Length;
            // The middle must be exactly 32 characters; with a 6-character prefix and the
            // 4-character suffix the whole name must be 42 characters long.
            if (guidLength != 32)
            {
                return false;
            }

            string guidText = fileName.Substring(temporaryPrefix.Length, guidLength);
            Guid parsedGuid;
            // Parsing and re-formatting with "N" must reproduce the text exactly; "N" formatting
            // emits lowercase hex, so a name using uppercase hex digits parses but is rejected.
            return Guid.TryParseExact(guidText, "N", out parsedGuid)
                && string.Equals(guidText, parsedGuid.ToString("N"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Order is ancestor reparse check, creation if missing, ACL hardening, verification, then
        /// identity comparison; the identity check comes last so a directory just created is
        /// compared with the identity captured at construction.
        /// </summary>
        private void EnsureDirectoryForSave()
        {
            RejectReparseDirectoryComponents();
            if (!DirectoryEntryExists())
            {
                if (secureDirectory)
                {
                    // With secureDirectory the required ACL is passed at creation; an already
                    // existing directory is instead brought in line by the migrator just below.
                    Directory.CreateDirectory(
                        directory,
                        SecureStateDirectory.CreateRequiredSecurity());
                }
                else
                {
                    Directory.CreateDirectory(directory);
                }
            }

            if (enforceStateSecurity)
            {
                HardenTrustedExistingDirectory();
            }
            VerifyDirectoryForOperation();
            VerifyStableDirectoryIdentity();
        }

        /// <summary>
        /// Any non-fatal resolver failure becomes SecurityException, the same type raised when the
        /// identity has changed.
        /// </summary>
        private void VerifyStableDirectoryIdentity()
        {
            string currentIdentity;
            try
            {
                currentIdentity = identityResolver.Resolve(directory);
            }
            catch (Exception exception)
            {
                ThrowIfFatal(exception);
                throw new System.Security.SecurityException(
                    "State directory identity could not be verified.");
            }

            // Ordinal comparison ignoring case, so a difference in letter case alone does not
            // count as a change.
            if (!string.Equals(
                (currentIdentity),
                directoryIdentity,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.SecurityException(
                    "State directory identity changed.");
            }
        }

        /// <summary>
        /// Same migrator call WithLockCore makes after locking; during a save it also covers a
        /// directory that did not exist when the lock was taken.
        /// </summary>
        private void HardenTrustedExistingDirectory()
        {
            legacySecurityMigrator.MigrateDirectory(directory);
        }

        /// <summary>
        /// Unlike DirectoryEntryExists, this requires the directory to exist, raising
        /// FileNotFoundException through GetExistingAttributes, and when enforcing it validates the
        /// directory ACL through the provider.
        /// </summary>
        private void VerifyDirectoryForOperation()
        {
            RejectReparseDirectoryComponents();
            FileAttributes attributes = GetExistingAttributes(directory);
            if ((attributes & FileAttributes.Directory)
                != FileAttributes.Directory)
            {
                throw new IOException("State directory path is not a directory.");
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new System.Security.SecurityException(
                    "State directory cannot be a reparse point.");
            }

            if (!enforceStateSecurity)
            {
                return;
            }

            SecureStateDirectory.ValidateRequiredSecurity(
                GetDirectorySecuritySafely(directory));
        }

        /// <summary>
        /// Three outcomes: false when absent, true for a plain directory, and an exception when the
        /// entry is a file or a reparse point, so callers do not go on to use a redirected or
        /// wrong-kind entry.
        /// </summary>
        private bool DirectoryEntryExists()
        {
            FileAttributes attributes;
            if (!TryGetAttributes(directory, out attributes))
            {
                return false;
            }

            if ((attributes & FileAttributes.Directory)
                != FileAttributes.Directory)
            {
                throw new IOException("State directory path is not a directory.");
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new System.Security.SecurityException(
                    "State directory cannot be a reparse point.");
            }

            return true;
        }

        private void RequireDirectory()
        {
            if (!DirectoryEntryExists())
            {
                throw new DirectoryNotFoundException("State directory does not exist.");
            }
        }

        /// <summary>
        /// Walks from the state directory toward its root, skipping components that do not exist
        /// yet; an existing component that is a reparse point or not a directory throws. For
        /// C:\Data\App it checks C:\Data\App, C:\Data and C:\.
        /// </summary>
        private void RejectReparseDirectoryComponents()
        {
            string current = directory;
            while (!string.IsNullOrEmpty(current))
            {
                FileAttributes attributes;
                if (TryGetAttributes(current, out attributes))
                {
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new System.Security.SecurityException(
                            "State path contains a reparse point.");
                    }

                    if ((attributes & FileAttributes.Directory) == 0)
                    {
                        throw new IOException(
                            "State path contains a non-directory component.");
                    }
                }

                // Trailing separators are trimmed first so the parent of "C:\Data\" is "C:\"
                // rather than "C:\Data"; the loop ends when no parent remains or the parent equals
                // the current path.
                string next = Path.GetDirectoryName(
                    current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(next)
                    || string.Equals(next, current, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                current = next;
            }
        }

        /// <summary>
        /// A missing entry gives false; an existing one must be a non-reparse regular file and,
        /// when enforcing, passes legacy migration and ACL validation before true is returned.
        /// </summary>
        private bool RegularFileExists(string filePath)
        {
            FileAttributes attributes;
            if (!TryGetAttributes(filePath, out attributes))
            {
                return false;
            }

            if ((attributes & FileAttributes.Directory) != 0)
            {
                throw new IOException("State file path is a directory.");
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new System.Security.SecurityException(
                    "State file cannot be a reparse point.");
            }

            ValidateExistingFileSecurity(filePath);
            return true;
        }

        /// <summary>
        /// Same checks as RegularFileExists without a result; here a missing destination is
        /// acceptable.
        /// </summary>
        private void EnsureDestinationIsNotReparsePoint()
        {
            FileAttributes attributes;
            if (!TryGetAttributes(destinationPath, out attributes))
            {
                return;
            }

            if ((attributes & FileAttributes.Directory) != 0)
            {
                throw new IOException("State file path is a directory.");
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new System.Security.SecurityException(
                    "State file cannot be a reparse point.");
            }

            ValidateExistingFileSecurity(destinationPath);
        }

        /// <summary>
        /// Migration runs first so legacy ACLs the migrator handles are updated before
        /// ValidateRequiredSecurity judges them; when enforcement is off nothing is checked.
        /// </summary>
        private void ValidateExistingFileSecurity(string filePath)
        {
            if (!enforceStateSecurity)
            {
                return;
            }

            legacySecurityMigrator.MigrateFile(filePath);
            SecureStateFile.ValidateRequiredSecurity(
                GetFileSecuritySafely(filePath));
        }

        /// <summary>
        /// The four provider wrappers let fatal runtime exceptions escape and turn every other
        /// failure into SecurityException with a fixed message.
        /// </summary>
        private DirectorySecurity GetDirectorySecuritySafely(string path)
        {
            try
            {
                return securityProvider.GetDirectorySecurity(path);
            }
            catch (Exception exception)
            {
                ThrowIfFatal(exception);
                throw new System.Security.SecurityException(
                    "State directory security could not be verified.");
            }
        }

        private void SetDirectorySecuritySafely(
            string path,
            DirectorySecurity security)
        {
            try
            {
                securityProvider.SetDirectorySecurity(path, security);
            }
            catch (Exception exception)
            {
                ThrowIfFatal(exception);
                throw new System.Security.SecurityException(
                    "State directory security could not be established.");
            }
        }

        private FileSecurity GetFileSecuritySafely(string path)
        {
            try
            {
                return securityProvider.GetFileSecurity(path);
            }
            catch (Exception exception)
            {
                ThrowIfFatal(exception);
                throw new System.Security.SecurityException(
                    "State file security could not be verified.");
            }
        }

        private void SetFileSecuritySafely(string path, FileSecurity security)
        {
            try
            {
                securityProvider.SetFileSecurity(path, security);
            }
            catch (Exception exception)
            {
                ThrowIfFatal(exception);
                throw new System.Security.SecurityException(
                    "State file security could not be established.");
            }
        }

        /// <summary>
        /// Rethrows out-of-memory, stack-overflow and thread-abort exceptions so the surrounding
        /// catch-all blocks convert only ordinary failures.
        /// </summary>
        private static void ThrowIfFatal(Exception exception)
        {
            if (exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is ThreadAbortException)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Deletes top-level entries whose leaf names the predicate accepts; each match is
        /// re-combined through CombineValidatedLeaf and must be a non-reparse file. Any failure,
        /// including a matched directory or non-canonical name, throws and stops the loop, so in
        /// SaveNoLock the save aborts before its temporary file exists.
        /// </summary>
        private void CleanupExplicitStaleTemporaryFiles()
        {
            if (staleTemporaryFilePredicate == null
                || !DirectoryEntryExists())
            {
                return;
            }

            foreach (string entryPath in Directory.GetFileSystemEntries(
                directory,
                "*",
                SearchOption.TopDirectoryOnly))
            {
                string fileName = Path.GetFileName(entryPath);
                if (staleTemporaryFilePredicate(fileName))
                {
                    string validatedEntryPath =
                        CombineValidatedLeaf(directory, fileName);
                    FileAttributes leafAttributes =
                        GetExistingAttributes(validatedEntryPath);
                    if ((leafAttributes & FileAttributes.Directory)
                        == FileAttributes.Directory)
                    {
                        throw new IOException(
                            "A state temporary path is a directory.");
                    }

                    if ((leafAttributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new System.Security.SecurityException(
                            "A state temporary path is a reparse point.");
                    }

                    // Exceptions from the delete, such as for a file open elsewhere without delete
                    // sharing, propagate to the caller.
                    File.Delete(validatedEntryPath);
                }
            }
        }

        /// <summary>
        /// For a non-nullable value type T the null comparison is false, so the check only takes
        /// effect for reference and nullable types.
        /// </summary>
        private static void RequireNonNull(T value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        private static void ValidateCanonicalWindowsLeafName(
            string value,
            string parameterName)
        {
            if (!IsCanonicalWindowsLeafName(value))
            {
                throw new ArgumentException(
                    "State file name must be a canonical leaf name.",
                    parameterName);
            }
        }

        /// <summary>
        /// Accepts a single path segment of at most 255 characters with no invalid characters, no
        /// trailing dot or space, and no reserved device base name. "state.xml" passes, "con.txt"
        /// fails, "a\b" fails because GetFileName returns "b", and "COM0" passes.
        /// </summary>
        internal static bool IsCanonicalWindowsLeafName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)
                || value.Length > 255
                || Path.IsPathRooted(value)
                || !string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal)
                || value.EndsWith(".", StringComparison.Ordinal)
                || value.EndsWith(" ", StringComparison.Ordinal))
            {
                return false;
            }

            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            foreach (char invalidCharacter in invalidCharacters)
            {
                if (value.IndexOf(invalidCharacter) >= 0)
                {
                    return false;
                }
            }

            // Only text before the first dot is tested, trimmed of trailing spaces and dots; "nul
            // .log" yields "nul" and is refused, while "console.txt" yields "console" and passes.
            int firstDot = value.IndexOf('.');
            string deviceCandidate = firstDot < 0
                ? value
                : value.Substring(0, firstDot);
            return !IsReservedDosDeviceBaseName(deviceCandidate.TrimEnd(' ', '.'));
        }

        /// <summary>
        /// Matches CON, PRN, AUX and NUL in any case, and COM or LPT followed by 1 to 9 or a
        /// superscript one, two or three; anything not exactly four characters cannot match the
        /// port family.
        /// </summary>
        private static bool IsReservedDosDeviceBaseName(string value)
        {
            if (string.Equals(value, "CON", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "PRN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "AUX", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "NUL", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value == null || value.Length != 4)
            {
                return false;
            }

            bool ordinaryPortFamily = value.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("LPT", StringComparison.OrdinalIgnoreCase);
            char suffix = value[3];
            return ordinaryPortFamily
                && ((suffix >= '1' && suffix <= '9')
                    || suffix == '\u00b9'
                    || suffix == '\u00b2'
                    || suffix == '\u00b3');
        }

        /// <summary>
        /// Looser than the leaf check: a trailing dot or device name is not refused here, and each
        /// complete temporary name is still checked by IsControlledTemporaryFileName.
        /// </summary>
        private static void ValidateTemporaryPrefix(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value)
                || Path.IsPathRooted(value)
                || !string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal)
                || value.EndsWith(" ", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Temporary prefix must be a canonical leaf prefix.",
                    parameterName);
            }

            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            foreach (char invalidCharacter in invalidCharacters)
            {
                if (value.IndexOf(invalidCharacter) >= 0)
                {
                    throw new ArgumentException(
                        "Temporary prefix is invalid.",
                        parameterName);
                }
            }
        }

        // Canonical identity is the mounted volume root plus the full path spelling
        // with no current-directory or relative components and no trailing slash.
        private static string CanonicalizeDirectory(string value)
        {
            // Device, volume-GUID and UNC spellings are refused before anything else, so only
            // drive-letter or relative paths reach GetFullPath.
            if (value.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "State directory must be a stable local path.",
                    "directory");
            }

            string fullPath;
            try
            {
                // GetFullPath resolves relative segments against the process current directory;
                // any non-fatal failure is reported as the same ArgumentException.
                fullPath = Path.GetFullPath(value);
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException
                    || exception is StackOverflowException
                    || exception is ThreadAbortException)
                {
                    throw;
                }

                throw new ArgumentException(
                    "State directory must be a stable local path.",
                    "directory");
            }

            // The root must have a drive-letter form such as "C:\" and GetDriveType must report
            // the single drive type accepted here; any other root is refused.
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root)
                || root.Length < 3
                || root[1] != ':'
                || SecureStatePathNative.GetDriveType(root) != 3u)
            {
                throw new ArgumentException(
                    "State directory must be a stable local path.",
                    "directory");
            }
            ValidateRegisteredVolumeRoot(root);

            // Short 8.3 components of the existing part are replaced by long names, so two
            // spellings of one directory canonicalize alike, which the mutex names depend on.
            fullPath = ExpandExistingLongPath(fullPath);

            // Trailing separators are removed except from a bare root, so "C:\Data\" becomes
            // "C:\Data" while "C:\" keeps its slash, which CombineValidatedLeaf relies on when
            // comparing parents.
            if (!string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            {
                fullPath = fullPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            }

            return fullPath;
        }

        /// <summary>
        /// The root must be a volume mount point, and that volume's list of mount paths must
        /// contain the root itself, compared without regard to case.
        /// </summary>
        private static void ValidateRegisteredVolumeRoot(string root)
        {
            StringBuilder volumeName = new StringBuilder(1024);
            if (!SecureStatePathNative.GetVolumeNameForVolumeMountPoint(
                root,
                volumeName,
                (uint)volumeName.Capacity))
            {
                throw new ArgumentException(
                    "State directory must use a registered local volume path.",
                    "directory");
            }

            char[] pathBuffer = new char[32768];
            uint actualLength;
            if (!SecureStatePathNative.GetVolumePathNamesForVolumeName(
                volumeName.ToString(),
                pathBuffer,
                (uint)pathBuffer.Length,
                out actualLength))
            {
                throw new ArgumentException(
                    "State directory volume paths could not be verified.",
                    "directory");
            }

            // The buffer holds NUL-terminated paths ended by an empty one; "C:\", NUL, "D:\Mnt\",
            // NUL, NUL yields C:\ then D:\Mnt\, and the scan stops at the empty entry.
            int start = 0;
            while (start < pathBuffer.Length && pathBuffer[start] != '\0')
            {
                int end = start;
                while (end < pathBuffer.Length && pathBuffer[end] != '\0')
                {
                    end++;
                }

                if (string.Equals(
                    new string(pathBuffer, start, end - start),
                    root,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                start = end + 1;
            }

            throw new ArgumentException(
                "State directory drive alias is not registered.",
                "directory");
        }

        /// <summary>
        /// Climbs to the nearest existing entry, collecting missing leaf names, opens a handle to
        /// it and asks for its final path; that path plus the missing names is the identity. For
        /// C:\Data\App\State with only C:\Data present, the result is the Data path under its
        /// \\?\Volume{ root followed by \App\State.
        /// </summary>
        private static string ResolveStableDirectoryIdentity(
            string canonicalDirectory)
        {
            string missing = canonicalDirectory;
            Stack<string> missingParts = new Stack<string>();
            // The climb stops at a file as well as a directory, and every missing name must be a
            // canonical leaf; running out of parents raises ArgumentException.
            while (!Directory.Exists(missing) && !File.Exists(missing))
            {
                string leaf = Path.GetFileName(missing);
                string parent = Path.GetDirectoryName(missing);
                if (!IsCanonicalWindowsLeafName(leaf)
                    || string.IsNullOrEmpty(parent)
                    || string.Equals(missing, parent, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        "State directory identity could not be resolved.",
                        "directory");
                }
                missingParts.Push(leaf);
                missing = parent;
            }

            IntPtr handle = SecureStatePathNative.CreateFile(
                missing,
                0u,
                7u,
                IntPtr.Zero,
                3u,
                0x02000000u,
                IntPtr.Zero);
            // An invalid handle means the existing entry could not be opened; it is reported as
            // ArgumentException and no handle needs closing.
            if (handle == new IntPtr(-1))
            {
                throw new ArgumentException(
                    "State directory identity could not be resolved.",
                    "directory");
            }

            string exactPath;
            try
            {
                StringBuilder buffer = new StringBuilder(32768);
                uint length = SecureStatePathNative.GetFinalPathNameByHandle(
                    handle,
                    buffer,
                    (uint)buffer.Capacity,
                    1u);
                // Zero means failure and a length at or above capacity means the path did not fit;
                // both are refused instead of using a truncated path.
                if (length == 0 || length >= buffer.Capacity)
                {
                    throw new ArgumentException(
                        "State directory identity could not be resolved.",
                        "directory");
                }
                exactPath = buffer.ToString();
            }
            finally
            {
                SecureStatePathNative.CloseHandle(handle);
            }

            // Only final paths under a \\?\Volume{ prefix are accepted; any other form is refused
            // as not local.
            if (!exactPath.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "State directory identity is not local.",
                    "directory");
            }

            string identity = exactPath.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // The deepest missing name was pushed first, so popping restores the names from the
            // top of the path down.
            while (missingParts.Count > 0)
            {
                identity = identity + Path.DirectorySeparatorChar
                    + missingParts.Pop();
            }

            return identity;
        }

        /// <summary>
        /// Like ResolveStableDirectoryIdentity it climbs past missing components, but it stops
        /// quietly when no leaf or parent remains, then re-appends the missing names after
        /// expanding the existing part.
        /// </summary>
        private static string ExpandExistingLongPath(string fullPath)
        {
            string missing = fullPath;
            Stack<string> missingParts = new Stack<string>();
            while (!Directory.Exists(missing) && !File.Exists(missing))
            {
                string leaf = Path.GetFileName(missing);
                string parent = Path.GetDirectoryName(missing);
                if (string.IsNullOrEmpty(leaf)
                    || string.IsNullOrEmpty(parent)
                    || string.Equals(missing, parent, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                missingParts.Push(leaf);
                missing = parent;
            }

            StringBuilder longPath = new StringBuilder(32768);
            uint length = SecureStatePathNative.GetLongPathName(
                missing,
                longPath,
                (uint)longPath.Capacity);
            // When expansion fails, a path containing '~' is refused since it may hold an
            // unexpanded short name; without '~' the existing part is kept as spelled.
            if (length > 0 && length < longPath.Capacity)
            {
                missing = longPath.ToString();
            }
            else if (fullPath.IndexOf('~') >= 0)
            {
                throw new ArgumentException(
                    "State directory must be a stable local path.",
                    "directory");
            }

            while (missingParts.Count > 0)
            {
                missing = Path.Combine(missing, missingParts.Pop());
            }
            return missing;
        }

        /// <summary>
        /// For "state.xml" under "C:\Data" the result is "C:\Data\state.xml", whose parent equals
        /// the directory; under the root "C:\" the parent "C:\" matches as well because the root
        /// keeps its slash.
        /// </summary>
        private static string CombineValidatedLeaf(
            string canonicalDirectory,
            string leafName)
        {
            ValidateCanonicalWindowsLeafName(leafName, "leafName");
            string candidate = Path.GetFullPath(
                Path.Combine(canonicalDirectory, leafName));
            if (!string.Equals(
                Path.GetDirectoryName(candidate),
                canonicalDirectory,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.SecurityException(
                    "State path escaped its directory.");
            }

            return candidate;
        }

        /// <summary>
        /// Not-found exceptions from the inspector mean absent and give false; access, security and
        /// other I/O failures keep their type with a fixed message, and any other non-fatal
        /// exception becomes SecurityException.
        /// </summary>
        private bool TryGetAttributes(string entryPath, out FileAttributes attributes)
        {
            try
            {
                return pathInspector.TryGetAttributes(entryPath, out attributes);
            }
            catch (FileNotFoundException)
            {
                attributes = 0;
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                attributes = 0;
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                throw new UnauthorizedAccessException(
                    "State path access was denied.");
            }
            catch (System.Security.SecurityException)
            {
                throw new System.Security.SecurityException(
                    "State path security validation failed.");
            }
            catch (IOException)
            {
                throw new IOException("State path inspection failed.");
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException
                    || exception is StackOverflowException
                    || exception is ThreadAbortException)
                {
                    throw;
                }

                throw new System.Security.SecurityException(
                    "State path validation failed.");
            }
        }

        /// <summary>
        /// Turns absence into FileNotFoundException carrying the path; WithLock later replaces it
        /// with one that has no path.
        /// </summary>
        private FileAttributes GetExistingAttributes(string entryPath)
        {
            FileAttributes attributes;
            if (!TryGetAttributes(entryPath, out attributes))
            {
                throw new FileNotFoundException(
                    "Expected state path does not exist.",
                    entryPath);
            }

            return attributes;
        }

        /// <summary>
        /// Swallows every failure so cleanup cannot hide the exception that triggered it, and
        /// leaves directories and reparse points in place instead of deleting them.
        /// </summary>
        private void TryDeleteOwnTemporaryFile(string temporaryPath)
        {
            try
            {
                FileAttributes attributes;
                if (!TryGetAttributes(temporaryPath, out attributes))
                {
                    return;
                }

                if ((attributes & FileAttributes.Directory) != 0
                    || (attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }

                File.Delete(temporaryPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolver used when none is injected; it runs the same file system resolution as
        /// GetStableDirectoryIdentity.
        /// </summary>
        private sealed class FileSystemDirectoryIdentityResolver
            : IStateDirectoryIdentityResolver
        {
            public string Resolve(string canonicalDirectory)
            {
                return ResolveStableDirectoryIdentity(canonicalDirectory);
            }
        }
    }
}
