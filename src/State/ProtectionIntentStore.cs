/*
 * Stores the protection intent as a schema-1 JSON document in an atomic, mutex-guarded state file
 * and reads it back strictly. When no document exists, the store supplies a default Fresh intent.
 * Saves are stamped with a UTC clock, and parse or validation failures become one corruption
 * exception. A caching reader wraps any intent reader and reuses its last result while a stamp of
 * the file's existence, write time and length is unchanged, retrying reads that race a write.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    internal sealed class FileSystemProtectionIntentChangeStampSource : IProtectionIntentChangeStampSource
    {
        private readonly string path;

        internal FileSystemProtectionIntentChangeStampSource(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Protection intent path is required.", "path");
            }
            // The path is made absolute once at construction, so later changes to the current
            // directory do not move the file being stamped.
            this.path = Path.GetFullPath(path);
        }

        public ProtectionIntentChangeStamp Read()
        {
            var file = new FileInfo(path);
            file.Refresh();
            if (!file.Exists)
            {
                // A missing file gets a fixed stamp of not existing, with zero write time and zero
                // length.
                return new ProtectionIntentChangeStamp(false, 0L, 0L);
            }
            return new ProtectionIntentChangeStamp(
                true,
                file.LastWriteTimeUtc.Ticks,
                file.Length);
        }
    }

    internal sealed class FileChangeTrackingProtectionIntentReader :
        IReloadableProtectionIntentReader, IProtectionIntentReader
    {
        /// <summary>
        /// Upper bound on source reads per Load when the stamp keeps changing between the reads
        /// before and after.
        /// </summary>
        private const int MaximumConsistencyAttempts = 3;
        private readonly IProtectionIntentReader source;
        private readonly IProtectionIntentChangeStampSource stamps;
        private readonly object sync = new object();
        private ProtectionIntentChangeStamp cachedStamp;
        private ProtectionIntentState cachedState;

        internal FileChangeTrackingProtectionIntentReader(
            IProtectionIntentReader source,
            IProtectionIntentChangeStampSource stamps)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (stamps == null)
            {
                throw new ArgumentNullException("stamps");
            }
            this.source = source;
            this.stamps = stamps;
        }

        public ProtectionIntentState Load()
        {
            lock (sync)
            {
                try
                {
                    // Fast path: a cached state is reused only when the stamp read now matches the
                    // stamp taken when that state was cached.
                    ProtectionIntentChangeStamp before = stamps.Read();
                    if (cachedState != null
                        && cachedStamp != null
                        && cachedStamp.SameAs(before))
                    {
                        return Copy(cachedState);
                    }

                    // Each attempt brackets source.Load between two stamp reads. A mismatch means
                    // the file changed during the read, so the newer stamp becomes the baseline
                    // and the read is repeated. Example: a write lands during attempt 0, attempt 1
                    // then sees no change, and its state is cached.
                    for (int attempt = 0;
                        attempt < MaximumConsistencyAttempts;
                        attempt++)
                    {
                        ProtectionIntentState state = source.Load();
                        ProtectionIntentChangeStamp after = stamps.Read();
                        if (before.SameAs(after))
                        {
                            cachedStamp = after;
                            cachedState = Copy(state);
                            return Copy(cachedState);
                        }
                        before = after;
                    }
                    // Three mismatches in a row end in IOException, and nothing is cached.
                    throw new IOException(
                        "Protection intent changed while it was being read.");
                }
                catch
                {
                    // Any failure, including a source or stamp error, drops the cache so that the
                    // next Load goes back to the source.
                    cachedStamp = null;
                    cachedState = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Forces the next Load to read the source even if the stamp has not changed.
        /// </summary>
        public void Invalidate()
        {
            lock (sync)
            {
                cachedStamp = null;
                cachedState = null;
            }
        }

        /// <summary>
        /// Returns a new object with the three fields, so callers cannot alter the cached state;
        /// null stays null.
        /// </summary>
        private static ProtectionIntentState Copy(ProtectionIntentState state)
        {
            if (state == null)
            {
                return null;
            }
            return new ProtectionIntentState
            {
                SchemaVersion = state.SchemaVersion,
                Intent = state.Intent,
                UpdatedUtc = state.UpdatedUtc
            };
        }
    }

    internal sealed class JsonProtectionIntentSerializer : IStateDocumentSerializer<ProtectionIntentState>
    {
        public void Write(Stream stream, ProtectionIntentState state)
        {
            StrictDataContractJson.Write(stream, state);
        }

        public ProtectionIntentState Read(Stream stream)
        {
            // The message passed for an empty document is the same text the validator returns for
            // a null state.
            return StrictDataContractJson.Read<ProtectionIntentState>(stream, "保护意图文档为空。");
        }
    }

    internal static class ProtectionIntentStateValidator
    {
        /// <summary>
        /// Returns null when the state is valid; otherwise returns the message for the first failed
        /// check, in the order null, schema version 1, defined intent value, UTC update time.
        /// </summary>
        internal static string GetError(ProtectionIntentState state)
        {
            if (state == null)
            {
                return "保护意图文档为空。";
            }
            if (state.SchemaVersion != 1)
            {
                return "保护意图版本不受支持。";
            }
            if (!Enum.IsDefined(typeof(ProtectionIntent), state.Intent))
            {
                return "保护意图值未知。";
            }
            if (state.UpdatedUtc.Kind != DateTimeKind.Utc)
            {
                return "保护意图更新时间不是 UTC。";
            }
            return null;
        }
    }

    internal sealed class ProtectionIntentStore : IProtectionIntentStore, IProtectionIntentReader
    {
        internal const string CanonicalStateFileName = "protection-intent.json";
        private const string TemporaryFilePrefix = "protection-intent.";
        /// <summary>
        /// Default wait for the state file's mutex, used by the two-argument constructor.
        /// </summary>
        private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15);

        private readonly IClock clock;
        private readonly SecureAtomicStateFile<ProtectionIntentState> stateFile;

        internal ProtectionIntentStore(string directory, bool secureDirectory)
            : this(directory, secureDirectory, new SystemClock(), new FileAtomicStateCommitter(), DefaultMutexTimeout)
        {
        }

        internal ProtectionIntentStore(
            string directory,
            bool secureDirectory,
            IClock clock,
            IAtomicStateCommitter committer,
            TimeSpan mutexTimeout)
        {
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            this.clock = clock;
            stateFile = new SecureAtomicStateFile<ProtectionIntentState>(
                directory,
                CanonicalStateFileName,
                TemporaryFilePrefix,
                secureDirectory,
                new JsonProtectionIntentSerializer(),
                committer,
                ProtectionIntentStateValidator.GetError,
                mutexTimeout);
        }

        public ProtectionIntentState Load()
        {
            try
            {
                ProtectionIntentState state;
                // When no document is loaded, the store reports a schema-1 Fresh intent dated at
                // tick 0 UTC, a value that itself passes the validator.
                if (!stateFile.TryLoad(out state))
                {
                    return new ProtectionIntentState
                    {
                        SchemaVersion = 1,
                        Intent = ProtectionIntent.Fresh,
                        UpdatedUtc = new DateTime(0, DateTimeKind.Utc)
                    };
                }
                return state;
            }
            catch (SerializationException exception)
            {
                // Only SerializationException is mapped to the corruption exception; other
                // exceptions from the state file pass through unchanged.
                throw Corrupt(exception);
            }
        }

        public void Save(ProtectionIntent intent)
        {
            // Both checks keep every saved document valid under the validator's rules: the intent
            // must be a defined value, and the clock must return UTC Kind.
            if (!Enum.IsDefined(typeof(ProtectionIntent), intent))
            {
                throw new ArgumentOutOfRangeException("intent", "保护意图值未知。");
            }
            DateTime now = clock.UtcNow;
            if (now.Kind != DateTimeKind.Utc)
            {
                throw new InvalidOperationException("保护意图时钟必须返回 UTC 时间。");
            }
            stateFile.Save(new ProtectionIntentState
            {
                SchemaVersion = 1,
                Intent = intent,
                UpdatedUtc = now
            });
        }

        /// <summary>
        /// Parses raw bytes through the same serializer and validator. A validator message is
        /// rethrown as SerializationException, so parse and validation failures both map to the
        /// corruption exception.
        /// </summary>
        internal static ProtectionIntentState ValidateDocument(byte[] document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            try
            {
                ProtectionIntentState state;
                using (var stream = new MemoryStream(document, false))
                {
                    state = new JsonProtectionIntentSerializer().Read(stream);
                }
                string error = ProtectionIntentStateValidator.GetError(state);
                if (error != null)
                {
                    throw new SerializationException(error);
                }
                return state;
            }
            catch (SerializationException exception)
            {
                throw Corrupt(exception);
            }
        }

        /// <summary>
        /// Wraps the cause with a fixed error code and message, keeping the original exception as
        /// the inner exception.
        /// </summary>
        private static ProtectionIntentStoreException Corrupt(Exception exception)
        {
            return new ProtectionIntentStoreException(
                "TALRANO-INTENT-CORRUPT",
                "保护意图文件损坏或包含不受支持的数据，已停止启动且未猜测保护状态。",
                exception);
        }
    }
}
