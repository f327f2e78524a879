/*
 * Plain holder for facts about one audit segment file: its name, sequence, active flag, length,
 * record count, largest line size and SHA-256 text. It enforces no rules of its own.
 */
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;


namespace UsbReadOnlyGuard
{
    internal sealed class AuditSegmentSnapshot
    {
        internal string FileName { get; set; }
        internal long Sequence { get; set; }
        internal bool IsActive { get; set; }
        internal long Length { get; set; }
        internal long RecordCount { get; set; }
        internal int MaximumLineBytes { get; set; }
        internal string Sha256 { get; set; }
    }
}
