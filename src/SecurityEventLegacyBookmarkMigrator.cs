/*
 * Moves a security-event bookmark from an older raw-XML file into a typed bookmark store, and
 * defines the request, drain, state and exception types used around that subscription. Migrate
 * either retires a legacy file that exactly matches existing typed state, or loads, validates and
 * commits the legacy XML as new Bookmark state. Every non-fatal failure becomes a
 * SecurityEventSubscriptionException whose code separates unusable legacy data (GAP) from
 * conditions where a retry may succeed (UNAVAILABLE). The legacy source reads the file through
 * SecureAtomicStateFile with a strict UTF-8 serializer capped at 65536 bytes.
 * SecurityEventWatcherCallbackOwnerDrain counts active callback owners and runs registered
 * continuations once that count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Performs no migration: returns the state it was given unchanged, including null, and never
    /// reads or writes the destination.
    /// </summary>
    internal sealed class NoOpSecurityEventLegacyBookmarkMigrator : ISecurityEventLegacyBookmarkMigrator {
        public SecurityEventBookmarkState Migrate(ISecurityEventBookmarkStore destination, SecurityEventBookmarkState current) {
            return current;
        }
    }

    internal sealed class FileSecurityEventLegacyBookmarkMigrator : ISecurityEventLegacyBookmarkMigrator {
        private readonly ISecurityEventLegacyBookmarkSource source;

        /// <summary>
        /// Builds the file-backed legacy source in runtimeDirectory and passes secureDirectory
        /// through to it.
        /// </summary>
        internal FileSecurityEventLegacyBookmarkMigrator(string runtimeDirectory, bool secureDirectory)
            : this(new SecureFileSecurityEventLegacyBookmarkSource(
                runtimeDirectory,
                secureDirectory)) {
        }

        internal FileSecurityEventLegacyBookmarkMigrator(ISecurityEventLegacyBookmarkSource source) {
            if (source == null) {
                throw new ArgumentNullException("source");
            }
            this.source = source;
        }

        /// <summary>
        /// Returns one of three things: existing typed state, possibly after retiring a matching
        /// legacy file; null when neither typed nor legacy state exists; or the bookmark committed
        /// from the legacy file.
        /// </summary>
        public SecurityEventBookmarkState Migrate(
            ISecurityEventBookmarkStore destination,
            SecurityEventBookmarkState current) {
            if (destination == null) {
                throw new ArgumentNullException("destination");
            }

            if (current != null) {
                // Typed state already exists; only retire a legacy file that still matches it.
                return CleanupMatchingLegacy(destination, current);
            }

            string legacyXml;
            bool legacyExists;
            // A SerializationException, which the raw serializer throws for a bad size or
            // encoding, is reported as a gap because the stored data is unusable. Any other
            // non-fatal error is reported as unavailable, so the caller can retry.
            try {
                legacyExists = source.TryLoad(out legacyXml);
            } catch (System.Runtime.Serialization.SerializationException) {
                throw MigrationFailure(
                    "USB-AUDIT-SUBSCRIPTION-UPGRADE-BOOKMARK-GAP",
                    "旧版安全审核书签已损坏或超过大小限制；证据已保留，订阅未重新定界。");
            } catch (Exception exception) {
                if (IsFatal(exception)) {
                    throw;
                }
                throw MigrationFailure(
                    "USB-AUDIT-SUBSCRIPTION-UPGRADE-BOOKMARK-UNAVAILABLE",
                    "暂时无法安全读取旧版审核书签；证据已保留，订阅等待重试。");
            }

            // With no typed state and no legacy file, null tells the caller there is nothing to
            // resume from.
            if (!legacyExists) {
                return null;
            }

            // The XML is checked again here, so a bookmark from any
            // ISecurityEventLegacyBookmarkSource, not only the file one, must pass
            // ValidateBookmark before it is committed.
            try {
                SecurityEventSubscription.ValidateBookmark(legacyXml);
            } catch (Exception exception) {
                if (IsFatal(exception)) {
                    throw;
                }
                throw MigrationFailure(
                    "USB-AUDIT-SUBSCRIPTION-UPGRADE-BOOKMARK-GAP",
                    "旧版安全审核书签无效；证据已保留，订阅未重新定界。");
            }

            // Wraps the legacy XML as current-schema Bookmark state. This proposal is what the
            // store must hand back unchanged.
            SecurityEventBookmarkState proposed =
                SecurityEventBookmarkState.Bookmark(legacyXml);
            return CommitMigration(destination, proposed, legacyXml);
        }

        /// <summary>
        /// An EmptyBaseline state carries no XML, so it can never match a legacy file and is
        /// returned without reading the source.
        /// </summary>
        private SecurityEventBookmarkState CleanupMatchingLegacy(
            ISecurityEventBookmarkStore destination,
            SecurityEventBookmarkState current) {
            if (current.Kind != SecurityEventBookmarkStateKind.Bookmark) {
                return current;
            }

            // The comparison is ordinal and exact: a legacy file that differs by a single
            // whitespace character stays on disk. A SecurityEventSubscriptionException from
            // CommitMigration is rethrown so commit failures still surface. Other non-fatal
            // errors, such as a failed TryLoad, are swallowed.
            try {
                string legacyXml;
                if (!source.TryLoad(out legacyXml)
                    || !string.Equals(legacyXml, current.BookmarkXml, StringComparison.Ordinal)) {
                    return current;
                }
                return CommitMigration(destination, current, legacyXml);
            } catch (SecurityEventSubscriptionException) {
                throw;
            } catch (Exception exception) {
                if (IsFatal(exception)) {
                    throw;
                }
                // Cleanup is an idempotence optimization. Retain valid typed state.
                return current;
            }
        }

        /// <summary>
        /// Hands the store the proposed state together with a delegate that deletes the legacy file
        /// only while it still holds legacyXml. It then requires the returned state to match the
        /// proposal. Any non-fatal failure, including a SecurityEventSubscriptionException raised
        /// inside the store, is rewrapped with the UNAVAILABLE code.
        /// </summary>
        private SecurityEventBookmarkState CommitMigration(
            ISecurityEventBookmarkStore destination,
            SecurityEventBookmarkState proposed,
            string legacyXml) {
            try {
                SecurityEventBookmarkState committed = destination.CommitLegacyMigration(
                    proposed,
                    delegate() {
                        source.Delete(legacyXml);
                    });
                // If the store returns a state other than the one proposed, for example a
                // different bookmark it already holds, the migration fails instead of silently
                // handing back other state.
                if (!Equivalent(committed, proposed)) {
                    throw new InvalidOperationException("The migrated bookmark was not stable.");
                }
                return committed;
            } catch (Exception exception) {
                if (IsFatal(exception)) {
                    throw;
                }
                throw MigrationFailure(
                    "USB-AUDIT-SUBSCRIPTION-UPGRADE-BOOKMARK-UNAVAILABLE",
                    "无法原子提交、复核并清理旧版审核书签；证据已保留，订阅等待重试。");
            }
        }

        /// <summary>
        /// Null on either side, including both sides null, is never equivalent. Otherwise schema
        /// version, kind and exact XML must all agree.
        /// </summary>
        private static bool Equivalent(
            SecurityEventBookmarkState left,
            SecurityEventBookmarkState right) {
            return left != null
                && right != null
                && left.SchemaVersion == right.SchemaVersion
                && left.Kind == right.Kind
                && string.Equals(left.BookmarkXml, right.BookmarkXml, StringComparison.Ordinal);
        }

        private static SecurityEventSubscriptionException MigrationFailure(
            string code,
            string detail) {
            return new SecurityEventSubscriptionException(code, detail);
        }

        /// <summary>
        /// These three exception types pass through unwrapped wherever this class catches
        /// exceptions.
        /// </summary>
        private static bool IsFatal(Exception exception) {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is System.Threading.ThreadAbortException;
        }
    }

    /// <summary>
    /// Stores the legacy bookmark as raw XML bytes in LegacyFileName under the runtime directory,
    /// reading and deleting it through a SecureAtomicStateFile.
    /// </summary>
    internal sealed class SecureFileSecurityEventLegacyBookmarkSource :
        ISecurityEventLegacyBookmarkSource {
        internal const string LegacyFileName = "security-event-bookmark.xml";

        private readonly SecureAtomicStateFile<string> stateFile;

        internal SecureFileSecurityEventLegacyBookmarkSource(
            string runtimeDirectory,
            bool secureDirectory) {
            stateFile = new SecureAtomicStateFile<string>(
                runtimeDirectory,
                LegacyFileName,
                "security-event-bookmark-legacy.",
                secureDirectory,
                new RawBookmarkXmlSerializer(),
                new FileAtomicStateCommitter(),
                ValidateLegacyBookmark,
                MutexTimeout,
                null,
                null,
                new FileSystemStatePathInspector(),
                true);
        }

        /// <summary>
        /// Returns false when no legacy file exists. Size and encoding problems surface as
        /// SerializationException from the serializer below.
        /// </summary>
        public bool TryLoad(out string bookmarkXml) {
            return stateFile.TryLoad(out bookmarkXml);
        }

        /// <summary>
        /// The predicate makes the delete conditional: a file whose content differs from
        /// expectedBookmarkXml under ordinal comparison must not be removed. A missing file or
        /// directory counts as already retired, so repeating the cleanup succeeds.
        /// </summary>
        public void Delete(string expectedBookmarkXml) {
            try {
                stateFile.Delete(
                    delegate(string current) {
                        return string.Equals(
                            current,
                            expectedBookmarkXml,
                            StringComparison.Ordinal);
                    });
            } catch (FileNotFoundException) {
                // Another accepted attempt has already retired this exact legacy source.
            } catch (DirectoryNotFoundException) {
                // The exact file is absent; no legacy source remains to retire.
            }
        }

        /// <summary>
        /// Returns null for valid XML and a fixed message otherwise, rethrowing only the fatal
        /// exception types.
        /// </summary>
        private static string ValidateLegacyBookmark(string xml) {
            try {
                SecurityEventSubscription.ValidateBookmark(xml);
                return null;
            } catch (Exception exception) {
                if (exception is OutOfMemoryException
                    || exception is StackOverflowException
                    || exception is System.Threading.ThreadAbortException) {
                    throw;
                }
                return "Legacy security event bookmark is invalid.";
            }
        }

        /// <summary>
        /// Passed to the state file as its MutexTimeout argument.
        /// </summary>
        private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Writes and reads the bookmark as bare UTF-8 bytes with no envelope, so the file holds
        /// exactly the bookmark XML.
        /// </summary>
        private sealed class RawBookmarkXmlSerializer : IStateDocumentSerializer<string> {
            private const int MaximumBytes = 65536;
            /// <summary>
            /// Emits no byte order mark on write and throws on invalid byte sequences instead of
            /// substituting characters.
            /// </summary>
            private static readonly System.Text.UTF8Encoding StrictUtf8 =
                new System.Text.UTF8Encoding(
                    false,
                    true);

            public void Write(Stream stream, string value) {
                byte[] data = StrictUtf8.GetBytes(value);
                // The limit counts bytes, not characters: 30000 three-byte characters encode to
                // 90000 bytes and are rejected. An empty string is rejected too.
                if (data.Length == 0 || data.Length > MaximumBytes) {
                    throw new System.Runtime.Serialization.SerializationException(
                        "Legacy bookmark size is invalid.");
                }
                stream.Write(data, 0, data.Length);
            }

            public string Read(Stream stream) {
                // A seekable stream is required so that the length is known before the buffer is
                // allocated. Lengths of zero or above 65536 are rejected before any read.
                if (!stream.CanSeek || stream.Length <= 0 || stream.Length > MaximumBytes) {
                    throw new System.Runtime.Serialization.SerializationException(
                        "Legacy bookmark size is invalid.");
                }
                byte[] data = new byte[checked((int)stream.Length)];
                int offset = 0;
                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full. A zero return before then means the file was truncated.
                while (offset < data.Length) {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) {
                        throw new System.Runtime.Serialization.SerializationException(
                            "Legacy bookmark ended unexpectedly.");
                    }
                    offset += read;
                }
                // Rejects UTF-32 and UTF-16 byte order marks in both byte orders. The UTF-32
                // little-endian mark is tested first because it begins with the same FF FE as the
                // UTF-16 one.
                if ((data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE
                        && data[2] == 0x00 && data[3] == 0x00)
                    || (data.Length >= 4 && data[0] == 0x00 && data[1] == 0x00
                        && data[2] == 0xFE && data[3] == 0xFF)
                    || (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                    || (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)) {
                    throw new System.Runtime.Serialization.SerializationException(
                        "Legacy bookmark encoding is invalid.");
                }

                // A UTF-8 byte order mark is skipped, so files with and without it decode alike. A
                // 10-byte file with the mark decodes 7 bytes.
                int startIndex = data.Length >= 3
                    && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF
                    ? 3
                    : 0;
                // Invalid UTF-8 is rethrown as SerializationException, which Migrate reports as a
                // gap rather than a retryable failure.
                try {
                    return StrictUtf8.GetString(
                        data,
                        startIndex,
                        data.Length - startIndex);
                } catch (System.Text.DecoderFallbackException exception) {
                    throw new System.Runtime.Serialization.SerializationException(
                        "Legacy bookmark encoding is invalid.",
                        exception);
                }
            }
        }
    }

    /// <summary>
    /// Immutable watcher parameters. Log name and query must be non-blank, PathType is always
    /// LogName, and bookmarkXml is not checked and may be null.
    /// </summary>
    internal sealed class SecurityEventWatcherRequest {
        internal SecurityEventWatcherRequest(
            string logName,
            string query,
            bool reverseDirection,
            bool readExistingEvents,
            string bookmarkXml) {
            if (string.IsNullOrWhiteSpace(logName)) {
                throw new ArgumentException("Event log name is required.", "logName");
            }
            if (string.IsNullOrWhiteSpace(query)) {
                throw new ArgumentException("Event query is required.", "query");
            }
            LogName = logName;
            PathType = SecurityEventPathType.LogName;
            Query = query;
            ReverseDirection = reverseDirection;
            ReadExistingEvents = readExistingEvents;
            BookmarkXml = bookmarkXml;
        }

        internal string LogName { get; private set; }
        internal SecurityEventPathType PathType { get; private set; }
        internal string Query { get; private set; }
        internal bool ReverseDirection { get; private set; }
        internal bool ReadExistingEvents { get; private set; }
        internal string BookmarkXml { get; private set; }
    }

    /// <summary>
    /// Classifies the same three exception types as fatal as the migrator's own IsFatal check.
    /// </summary>
    internal static class SecurityEventExceptionPolicy {
        internal static bool IsFatal(Exception exception) {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is System.Threading.ThreadAbortException;
        }
    }

    /// <summary>
    /// Counts active callback owners. Registering a continuation closes admission, and
    /// continuations run once the owner count reaches zero.
    /// </summary>
    internal sealed class SecurityEventWatcherCallbackOwnerDrain {
        private enum DrainState {
            Open,
            Draining,
            Closed
        }

        private readonly object sync = new object();
        private readonly List<Action> continuations = new List<Action>();
        private readonly List<Action> registrations = new List<Action>();
        private int activeOwners;
        /// <summary>
        /// Open admits owners; Draining refuses new owners while existing ones finish; Closed is
        /// reached only when the count is zero, and no owner is admitted after that.
        /// </summary>
        private DrainState state = DrainState.Open;

        internal int ActiveOwners {
            get {
                lock (sync) {
                    return activeOwners;
                }
            }
        }

        internal bool TryEnter() {
            return TryEnter(1);
        }

        /// <summary>
        /// Admits ownerCount owners at once, and each needs its own Exit: TryEnter(3) needs three
        /// Exit calls. Returns false once draining has begun.
        /// </summary>
        internal bool TryEnter(int ownerCount) {
            if (ownerCount <= 0) {
                throw new ArgumentOutOfRangeException("ownerCount");
            }

            lock (sync) {
                if (state != DrainState.Open) {
                    return false;
                }

                // checked raises OverflowException instead of wrapping to a negative count.
                activeOwners = checked(activeOwners + ownerCount);
                return true;
            }
        }

        internal void Enter() {
            if (!TryEnter()) {
                throw new InvalidOperationException("Callback owner admission is closed.");
            }
        }

        /// <summary>
        /// An Exit with no active owner throws. The Exit that brings the count to zero while
        /// draining moves the drain to Closed and takes the queued continuations, which run after
        /// the lock is released.
        /// </summary>
        internal void Exit() {
            Action[] ready = null;

            lock (sync) {
                if (activeOwners <= 0) {
                    throw new InvalidOperationException("Callback owner drain underflowed.");
                }

                activeOwners--;
                if (activeOwners == 0 && state == DrainState.Draining) {
                    state = DrainState.Closed;
                    if (continuations.Count != 0) {
                        ready = continuations.ToArray();
                    }
                    continuations.Clear();
                }
            }

            InvokeReady(ready);
        }

        internal void Register(Action continuation) {
            if (continuation == null) {
                throw new ArgumentNullException("continuation");
            }

            bool ready = false;
            lock (sync) {
                // Registrations are never cleared, so registering an equal delegate again is
                // ignored even after it has already run.
                if (registrations.Contains(continuation)) {
                    return;
                }

                registrations.Add(continuation);
                // The first registration closes admission: it goes straight to Closed when no
                // owner is active, and to Draining otherwise.
                if (state == DrainState.Open) {
                    state = activeOwners == 0 ? DrainState.Closed : DrainState.Draining;
                }

                // Run at once when no owner is active; otherwise defer to the last Exit.
                ready = activeOwners == 0;
                if (!ready) {
                    continuations.Add(continuation);
                }
            }

            if (ready) {
                InvokeReady(new[] { continuation });
            }
        }

        private static void InvokeReady(Action[] ready) {
            if (ready == null) {
                return;
            }

            // Non-fatal exceptions from continuations are discarded. Only the first fatal one is
            // kept.
            Exception fatal = null;
            foreach (Action continuation in ready) {
                try {
                    continuation();
                } catch (Exception exception) {
                    if (SecurityEventExceptionPolicy.IsFatal(exception) && fatal == null) {
                        fatal = exception;
                    }
                }
            }

            // All ready continuations have had one dispatch opportunity, so one fatal exception
            // cannot starve a later terminal acknowledgement. Rethrow after the complete batch.
            if (fatal != null) {
                throw fatal;
            }
        }
    }

    /// <summary>
    /// Versioned data contract for the typed bookmark. The private constructor leaves the two
    /// factories, and the serializer, as the only ways to create instances.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class SecurityEventBookmarkState {
        internal const int CurrentSchemaVersion = 1;

        private SecurityEventBookmarkState() {
        }

        [System.Runtime.Serialization.DataMember(Order = 1, IsRequired = true)]
        internal int SchemaVersion { get; private set; }

        [System.Runtime.Serialization.DataMember(Order = 2, IsRequired = true)]
        internal SecurityEventBookmarkStateKind Kind { get; private set; }

        /// <summary>
        /// With EmitDefaultValue false, a null BookmarkXml, as in EmptyBaseline, is left out of the
        /// serialized form.
        /// </summary>
        [System.Runtime.Serialization.DataMember(
            Order = 3,
            EmitDefaultValue = false)]
        internal string BookmarkXml { get; private set; }

        internal static SecurityEventBookmarkState Bookmark(string xml) {
            return new SecurityEventBookmarkState {
                SchemaVersion = CurrentSchemaVersion,
                Kind = SecurityEventBookmarkStateKind.Bookmark,
                BookmarkXml = xml
            };
        }

        /// <summary>
        /// State that carries a schema version and kind but no bookmark XML.
        /// </summary>
        internal static SecurityEventBookmarkState EmptyBaseline() {
            return new SecurityEventBookmarkState {
                SchemaVersion = CurrentSchemaVersion,
                Kind = SecurityEventBookmarkStateKind.EmptyBaseline,
                BookmarkXml = null
            };
        }

        /// <summary>
        /// Runs the same GetBookmarkStateError check as deserialization, so state that fails it can
        /// be neither written nor read back.
        /// </summary>
        [System.Runtime.Serialization.OnSerializing]
        private void OnSerializing(System.Runtime.Serialization.StreamingContext context) {
            string error = SecurityEventSubscription.GetBookmarkStateError(this);
            if (error != null) {
                throw new System.Runtime.Serialization.SerializationException(error);
            }
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
            string error = SecurityEventSubscription.GetBookmarkStateError(this);
            if (error != null) {
                throw new System.Runtime.Serialization.SerializationException(error);
            }
        }
    }

    [Serializable]
    internal sealed class SecurityEventSubscriptionException : Exception {
        /// <summary>
        /// The message joins code and detail as "code: detail", while Code keeps the bare code for
        /// callers that classify failures.
        /// </summary>
        internal SecurityEventSubscriptionException(string code, string chineseDetail)
            : base(code + ": " + chineseDetail) {
            Code = code;
        }

        internal string Code { get; private set; }
    }
}
