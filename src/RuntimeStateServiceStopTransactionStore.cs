/*
 * Persists one service-stop transaction as a single JSON state file under the given runtime root
 * and leaves locking, atomic writes, loading and deletion to a SecureAtomicStateFile. Each write
 * method validates its arguments before touching the file. Create refuses when a transaction
 * already exists. Replace and VerifyExact throw SecurityException unless the stored record matches
 * the caller's expected copy, so a caller with an out-of-date copy cannot overwrite or confirm a
 * changed record. Delete hands the state file a predicate that compares the stored record with the
 * expected one.
 */
using System;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard
{
    // The durable service-stop journal of the runtime-state migration, kept in
    // the current runtime root so that a crash leaves a record to roll back.
    internal sealed class RuntimeStateServiceStopTransactionStore : IRuntimeStateServiceStopTransactionStore
    {
        internal const string CanonicalStateFileName = "TALRANO_TalveDex_USBRO_MigrationServiceStop.v1.json";
        /// <summary>
        /// Temporary names use this prefix plus a .tmp suffix, which is how
        /// IsStaleTemporaryFileName recognises leftovers.
        /// </summary>
        private const string TemporaryFilePrefix = "TALRANO_TalveDex_USBRO_MigrationServiceStop.v1.";
        /// <summary>
        /// Upper bound on waiting for the state file's lock.
        /// </summary>
        private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(15);
        private readonly SecureAtomicStateFile<RuntimeStateServiceStopTransaction> stateFile;

        internal RuntimeStateServiceStopTransactionStore(string runtimeRoot)
        {
            if (runtimeRoot == null)
            {
                throw new ArgumentNullException("runtimeRoot");
            }
            // GetError and IsStaleTemporaryFileName are passed as callbacks, the directory flag is
            // fixed to true, and the second-to-last argument is null.
            stateFile = new SecureAtomicStateFile<RuntimeStateServiceStopTransaction>(
                runtimeRoot,
                CanonicalStateFileName,
                TemporaryFilePrefix,
                true,
                new Serializer(),
                new FileAtomicStateCommitter(),
                GetError,
                MutexTimeout,
                null,
                IsStaleTemporaryFileName);
        }

        public bool TryLoad(out RuntimeStateServiceStopTransaction transaction)
        {
            return stateFile.TryLoad(out transaction);
        }

        public void Create(RuntimeStateServiceStopTransaction transaction)
        {
            // Validation comes first, so an invalid transaction fails before the lock is taken.
            RuntimeStateServiceStopTransactionSemantics.DemandValid(transaction);
            stateFile.ExecuteLocked(delegate
            {
                RuntimeStateServiceStopTransaction existing;
                // The existence check and the save both run inside the ExecuteLocked delegate, so
                // the lock covers them as one unit.
                if (stateFile.TryLoad(out existing))
                {
                    throw new InvalidOperationException("已存在未完成的迁移服务停止事务，不能再创建新的事务。");
                }
                stateFile.Save(transaction, "transaction");
                return true;
            });
        }

        public void Replace(
            RuntimeStateServiceStopTransaction expected,
            RuntimeStateServiceStopTransaction replacement)
        {
            RuntimeStateServiceStopTransactionSemantics.DemandValid(expected);
            RuntimeStateServiceStopTransactionSemantics.DemandValid(replacement);
            // A replacement must keep the transaction id; this is checked before any file access.
            if (!string.Equals(expected.TransactionId, replacement.TransactionId, StringComparison.Ordinal))
            {
                throw new SecurityException("The replacement belongs to another service-stop transaction.");
            }
            stateFile.Update(delegate(RuntimeStateServiceStopTransaction current)
            {
                // When the stored record differs from expected, DemandSame throws out of the
                // update callback before any replacement is returned.
                DemandSame(current, expected);
                return RuntimeStateServiceStopTransactionSemantics.Copy(replacement);
            });
        }

        public void VerifyExact(RuntimeStateServiceStopTransaction expected)
        {
            RuntimeStateServiceStopTransactionSemantics.DemandValid(expected);
            // Loads the current record and throws SecurityException when Same reports any
            // difference from expected.
            DemandSame(stateFile.Load(), expected);
        }

        public void Delete(RuntimeStateServiceStopTransaction expected)
        {
            RuntimeStateServiceStopTransactionSemantics.DemandValid(expected);
            stateFile.Delete(delegate(RuntimeStateServiceStopTransaction current)
            {
                // The state file receives only this equality result, and deciding whether to
                // delete is left to it.
                return RuntimeStateServiceStopTransactionSemantics.Same(current, expected);
            });
        }

        private static void DemandSame(
            RuntimeStateServiceStopTransaction current,
            RuntimeStateServiceStopTransaction expected)
        {
            if (!RuntimeStateServiceStopTransactionSemantics.Same(current, expected))
            {
                throw new SecurityException("The durable service-stop transaction changed.");
            }
        }

        /// <summary>
        /// Converts DemandValid's SecurityException into its message and returns null for a valid
        /// transaction; other exception types propagate.
        /// </summary>
        private static string GetError(RuntimeStateServiceStopTransaction transaction)
        {
            try
            {
                RuntimeStateServiceStopTransactionSemantics.DemandValid(transaction);
                return null;
            }
            catch (SecurityException exception)
            {
                return exception.Message;
            }
        }

        private static bool IsStaleTemporaryFileName(string fileName)
        {
            // For example, "TALRANO_TalveDex_USBRO_MigrationServiceStop.v1.x.tmp" matches, while
            // the canonical file also starts with the prefix but ends in .json and is excluded.
            return fileName != null &&
                fileName.StartsWith(TemporaryFilePrefix, StringComparison.Ordinal) &&
                fileName.EndsWith(".tmp", StringComparison.Ordinal);
        }

        /// <summary>
        /// Strict data-contract JSON in both directions; Read supplies the message used when the
        /// document is missing.
        /// </summary>
        private sealed class Serializer : IStateDocumentSerializer<RuntimeStateServiceStopTransaction>
        {
            public void Write(Stream stream, RuntimeStateServiceStopTransaction value)
            {
                StrictDataContractJson.Write(stream, value);
            }

            public RuntimeStateServiceStopTransaction Read(Stream stream)
            {
                return StrictDataContractJson.Read<RuntimeStateServiceStopTransaction>(
                    stream,
                    "迁移服务停止事务缺失。");
            }
        }
    }
}
