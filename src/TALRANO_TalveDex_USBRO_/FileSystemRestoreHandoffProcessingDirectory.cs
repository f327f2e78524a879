/*
 * Lists the files directly inside a reports root without searching subdirectories, and returns an
 * empty array when the root does not exist.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard
{
    internal sealed class FileSystemRestoreHandoffProcessingDirectory : IRestoreHandoffProcessingDirectory
    {
        public string[] GetTopLevelFiles(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) {
                throw new ArgumentException("A reports root is required.", "root");
            }

            if (!Directory.Exists(root)) {
                return new string[0];
            }

            return Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly);
        }
    }
}
