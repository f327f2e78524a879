/*
 * Keeps the license state as encrypted JSON: the state is serialized, protected with
 * machine-scoped DPAPI and fixed entropy, then base64-encoded into a versioned envelope that
 * SecureAtomicStateFile writes and reads. TryLoad reverses that chain and turns any non-critical
 * failure into a bare SecurityException. ValidateDocument runs the same parsing, envelope check,
 * decryption and state validation on raw bytes, so code outside the store, such as the location
 * migration, can confirm a file is readable without opening the store.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace UsbReadOnlyGuard {
    internal static class LicenseEntropy {
        /// <summary>
        /// Protect and Unprotect must use identical entropy bytes; changing this value makes every
        /// existing license file undecryptable.
        /// </summary>
        internal static readonly byte[] Value =
            Encoding.UTF8.GetBytes("UsbReadOnlyGuard-License-State-v1");
    }

    internal sealed class DpapiLicenseDataProtector : ILicenseDataProtector {
        public byte[] Protect(byte[] plaintext) {
            if (plaintext == null) {
                throw new ArgumentNullException("plaintext");
            }
            // LocalMachine scope ties the ciphertext to this machine rather than to a user
            // account, so any account here can decrypt it but another machine cannot.
            return ProtectedData.Protect(
                plaintext, LicenseEntropy.Value, DataProtectionScope.LocalMachine);
        }

        public byte[] Unprotect(byte[] ciphertext) {
            if (ciphertext == null) {
                throw new ArgumentNullException("ciphertext");
            }
            return ProtectedData.Unprotect(
                ciphertext, LicenseEntropy.Value, DataProtectionScope.LocalMachine);
        }
    }

    [DataContract]
    internal sealed class LicenseEnvelope {
        internal const int CurrentSchemaVersion = 1;

        /// <summary>
        /// IsRequired makes deserialization fail when either member is missing instead of leaving a
        /// default value.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string Ciphertext { get; set; }
    }

    internal static class LicenseEnvelopeValidator {
        /// <summary>
        /// 128 * 1024 = 131,072 base64 characters, an upper bound checked before any decoding.
        /// </summary>
        private const int MaximumCiphertextCharacters = 128 * 1024;

        internal static string GetError(LicenseEnvelope envelope) {
            if (envelope == null) {
                return "License envelope is missing.";
            }
            if (envelope.SchemaVersion != LicenseEnvelope.CurrentSchemaVersion) {
                return "License envelope schema is invalid.";
            }
            // Empty or whitespace-only ciphertext is rejected as well as an oversized one.
            if (string.IsNullOrWhiteSpace(envelope.Ciphertext) ||
                envelope.Ciphertext.Length > MaximumCiphertextCharacters) {
                return "License ciphertext is invalid.";
            }
            return null;
        }
    }

    internal sealed class JsonLicenseEnvelopeSerializer : IStateDocumentSerializer<LicenseEnvelope> {
        public void Write(Stream stream, LicenseEnvelope envelope) {
            StrictDataContractJson.Write(stream, envelope);
        }

        public LicenseEnvelope Read(Stream stream) {
            return StrictDataContractJson.Read<LicenseEnvelope>(
                stream, "License envelope is missing.");
        }
    }

    internal sealed class LicenseStateStore : ILicenseStateStore {
        internal const string CanonicalStateFileName = "license-state.json";
        private const string TemporaryFilePrefix = "license-state.";
        private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15);

        private readonly ILicenseDataProtector protector;
        private readonly SecureAtomicStateFile<LicenseEnvelope> stateFile;

        /// <summary>
        /// Production defaults: DPAPI protection, file-based atomic commit and a 15-second mutex
        /// timeout.
        /// </summary>
        internal LicenseStateStore(string directory, bool secureDirectory)
            : this(directory, secureDirectory,
                new DpapiLicenseDataProtector(),
                new FileAtomicStateCommitter(),
                DefaultMutexTimeout) {
        }

        /// <summary>
        /// Passes a null security provider through to the state file.
        /// </summary>
        internal LicenseStateStore(
            string directory,
            bool secureDirectory,
            ILicenseDataProtector protector,
            IAtomicStateCommitter committer,
            TimeSpan mutexTimeout)
            : this(directory, secureDirectory, protector, committer, mutexTimeout,
                new FileSystemStatePathInspector(), null) {
        }

        internal LicenseStateStore(
            string directory,
            bool secureDirectory,
            ILicenseDataProtector protector,
            IAtomicStateCommitter committer,
            TimeSpan mutexTimeout,
            IStatePathInspector pathInspector,
            IStateSecurityProvider securityProvider) {
            if (protector == null) {
                throw new ArgumentNullException("protector");
            }

            this.protector = protector;
            this.stateFile = new SecureAtomicStateFile<LicenseEnvelope>(
                directory,
                CanonicalStateFileName,
                TemporaryFilePrefix,
                secureDirectory,
                new JsonLicenseEnvelopeSerializer(),
                committer,
                LicenseEnvelopeValidator.GetError,
                mutexTimeout,
                null,
                null,
                pathInspector,
                false,
                securityProvider);
        }

        /// <summary>
        /// Returns false with a null state when the state file reports nothing loaded; a file that
        /// exists but fails to parse or decrypt throws instead.
        /// </summary>
        public bool TryLoad(out LicenseState state) {
            try {
                LicenseEnvelope envelope;
                if (!this.stateFile.TryLoad(out envelope)) {
                    state = null;
                    return false;
                }

                state = this.Decode(envelope);
                return true;
            } catch (Exception exception) {
                if (IsCritical(exception)) {
                    throw;
                }

                // The original exception is dropped, so callers cannot tell which step failed.
                throw new System.Security.SecurityException("License state validation failed.");
            }
        }

        public void Save(LicenseState state) {
            // State is validated before encryption so an invalid state is never written.
            string validationError = LicenseStateValidator.GetError(state);
            if (validationError != null) {
                throw new ArgumentException(validationError, "state");
            }

            LicenseEnvelope envelope = this.Encode(state);
            this.stateFile.Save(envelope);
        }

        /// <summary>
        /// Unlike TryLoad, failures here propagate with their own types, for example a
        /// FormatException from bad base64 or a SerializationException from the envelope check.
        /// </summary>
        internal static LicenseState ValidateDocument(
            byte[] document, ILicenseDataProtector protector) {
            if (document == null) {
                throw new ArgumentNullException("document");
            }
            if (protector == null) {
                throw new ArgumentNullException("protector");
            }

            LicenseEnvelope envelope;
            using (MemoryStream stream = new MemoryStream(document, false)) {
                envelope = new JsonLicenseEnvelopeSerializer().Read(stream);
            }
            string error = LicenseEnvelopeValidator.GetError(envelope);
            if (error != null) {
                throw new SerializationException(error);
            }
            return DecodeEnvelope(envelope, protector);
        }

        private LicenseEnvelope Encode(LicenseState state) {
            byte[] plaintext = null;
            byte[] plaintextBuffer = null;
            byte[] ciphertext = null;
            try {
                using (MemoryStream stream = new MemoryStream()) {
                    StrictDataContractJson.Write(stream, state);
                    // GetBuffer returns the internal buffer, which can be longer than Length, so
                    // exactly Length bytes are copied out; the checked cast throws on streams
                    // larger than int.MaxValue.
                    plaintextBuffer = stream.GetBuffer();
                    plaintext = new byte[checked((int)stream.Length)];
                    Buffer.BlockCopy(plaintextBuffer, 0, plaintext, 0, plaintext.Length);
                }
                ciphertext = this.protector.Protect(plaintext);
                if (ciphertext == null || ciphertext.Length == 0) {
                    throw new System.Security.SecurityException("License protection failed.");
                }
                return new LicenseEnvelope {
                    SchemaVersion = LicenseEnvelope.CurrentSchemaVersion,
                    Ciphertext = Convert.ToBase64String(ciphertext)
                };
            } catch (Exception exception) {
                if (IsCritical(exception)) {
                    throw;
                }
                throw new System.Security.SecurityException("License protection failed.");
            } finally {
                // The serializer's buffer, the exact plaintext copy and the raw ciphertext are all
                // wiped; only the base64 string survives in the envelope.
                Clear(plaintextBuffer);
                Clear(plaintext);
                Clear(ciphertext);
            }
        }

        private LicenseState Decode(LicenseEnvelope envelope) {
            return DecodeEnvelope(envelope, this.protector);
        }

        private static LicenseState DecodeEnvelope(
            LicenseEnvelope envelope, ILicenseDataProtector protector) {
            byte[] ciphertext = null;
            byte[] plaintext = null;
            try {
                // Invalid base64 throws FormatException before DPAPI is called.
                ciphertext = Convert.FromBase64String(envelope.Ciphertext);
                if (ciphertext.Length == 0) {
                    throw new System.Security.SecurityException("License ciphertext is empty.");
                }
                plaintext = protector.Unprotect(ciphertext);
                if (plaintext == null || plaintext.Length == 0) {
                    throw new System.Security.SecurityException("License recovery failed.");
                }
                LicenseState decoded;
                using (MemoryStream stream = new MemoryStream(plaintext, false)) {
                    decoded = StrictDataContractJson.Read<LicenseState>(
                        stream, "License state is missing.");
                }
                // Decrypted state must pass the same validator that Save applies before writing.
                if (LicenseStateValidator.GetError(decoded) != null) {
                    throw new SerializationException("License state is invalid.");
                }
                // Returns a new instance carrying only the schema version, grant and last-trusted
                // time from the decoded state.
                return new LicenseState {
                    SchemaVersion = decoded.SchemaVersion,
                    Grant = decoded.Grant,
                    LastTrustedUtc = decoded.LastTrustedUtc
                };
            } finally {
                Clear(plaintext);
                Clear(ciphertext);
            }
        }

        private static void Clear(byte[] value) {
            if (value != null) {
                Array.Clear(value, 0, value.Length);
            }
        }

        /// <summary>
        /// Only these two exception types escape the catch blocks unchanged.
        /// </summary>
        private static bool IsCritical(Exception exception) {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }
    }
}
