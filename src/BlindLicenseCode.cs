/*
 * Collects typed characters in a fixed 8-slot buffer and compares their SHA-256 hash against two
 * stored digests. Push appends one character. At 6 characters it checks the renewal digest, and at
 * 8 the unlimited digest; it clears on a match and always after the eighth character.
 * IsKnownCompleteInput replays a whole string through a fresh buffer. The character buffer, the
 * encoded bytes and the computed hashes are zeroed after use.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace UsbReadOnlyGuard
{
    internal sealed class BlindLicenseCodeBuffer
    {
        private const int RenewalLength = 6;
        private const int MaximumLength = 8;
        private static readonly byte[] RenewalDigest = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        private static readonly byte[] UnlimitedDigest = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        /// <summary>
        /// count is the number of filled slots, from 0 to MaximumLength.
        /// </summary>
        private readonly char[] characters = new char[MaximumLength];
        private int count;

        internal BlindLicenseCommand Push(char value)
        {
            if (count >= MaximumLength) { Clear(); }
            characters[count++] = value;

            // Example: six characters that fail the renewal check stay in the buffer, so
            // characters seven and eight complete an 8-character candidate that includes them.
            // After a renewal match the buffer is cleared, and the next character starts a new
            // sequence.
            if (count == MaximumLength)
            {
                bool unlimited = Matches(UnlimitedDigest);
                Clear();
                return unlimited ? BlindLicenseCommand.Unlimited : BlindLicenseCommand.None;
            }
            if (count == RenewalLength && Matches(RenewalDigest))
            {
                Clear();
                return BlindLicenseCommand.Renew;
            }
            return BlindLicenseCommand.None;
        }

        internal void Clear()
        {
            Array.Clear(characters, 0, characters.Length);
            count = 0;
        }

        /// <summary>
        /// Example trace: for an 8-character string whose first six match the renewal digest, the
        /// sixth Push returns Renew and clears. The seventh and eighth then return None, so the
        /// result is false. An 8-character input counts only if it matches as a whole and its first
        /// six do not.
        /// </summary>
        internal static bool IsKnownCompleteInput(string value)
        {
            if (value == null || (value.Length != RenewalLength && value.Length != MaximumLength)) { return false; }
            var buffer = new BlindLicenseCodeBuffer();
            BlindLicenseCommand command = BlindLicenseCommand.None;
            try
            {
                foreach (char item in value) { command = buffer.Push(item); }
                return command != BlindLicenseCommand.None;
            }
            finally
            {
                buffer.Clear();
            }
        }

        private bool Matches(byte[] expected)
        {
            // UTF-8 needs at most 3 bytes per UTF-16 char (a surrogate pair takes 4 bytes for 2
            // chars), so 24 bytes covers any 8 characters.
            var utf8 = new byte[MaximumLength * 3];
            byte[] actual = null;
            try
            {
                int length = Encoding.UTF8.GetBytes(characters, 0, count, utf8, 0);
                using (SHA256 hash = SHA256.Create())
                {
                    actual = hash.ComputeHash(utf8, 0, length);
                }
                return ConstantTimeEquals(expected, actual);
            }
            finally
            {
                Array.Clear(utf8, 0, utf8.Length);
                if (actual != null) { Array.Clear(actual, 0, actual.Length); }
            }
        }

        /// <summary>
        /// XOR of the lengths folds a length mismatch into the result. The loop then runs over the
        /// shorter length with no early exit, so the time spent does not depend on where the bytes
        /// first differ.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] expected, byte[] actual)
        {
            int difference = expected.Length ^ actual.Length;
            int limit = Math.Min(expected.Length, actual.Length);
            for (int index = 0; index < limit; index++)
            {
                difference |= expected[index] ^ actual[index];
            }
            return difference == 0;
        }
    }
}
