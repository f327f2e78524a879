/*
 * Implements the file-system ports used for state: attribute lookup, ACL reads and writes on real
 * paths, and the final step that moves a fully written temporary file into place.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    internal sealed class FileSystemStatePathInspector : IStatePathInspector,
        IStateSecurityProvider
    {
        /// <summary>
        /// Returns false only when the file or its directory is missing; other failures, such as
        /// access denied, propagate to the caller.
        /// </summary>
        public bool TryGetAttributes(string path, out FileAttributes attributes)
        {
            try
            {
                attributes = File.GetAttributes(path);
                return true;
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
        }

        public DirectorySecurity GetDirectorySecurity(string path)
        {
            // Only the access-rule and owner sections are read, which are the parts the security
            // validators inspect.
            return Directory.GetAccessControl(
                path,
                AccessControlSections.Access | AccessControlSections.Owner);
        }

        public void SetDirectorySecurity(string path, DirectorySecurity security)
        {
            Directory.SetAccessControl(path, security);
        }

        public FileSecurity GetFileSecurity(string path)
        {
            return File.GetAccessControl(
                path,
                AccessControlSections.Access | AccessControlSections.Owner);
        }

        public void SetFileSecurity(string path, FileSecurity security)
        {
            File.SetAccessControl(path, security);
        }
    }

    internal sealed class FileAtomicStateCommitter : IAtomicStateCommitter
    {
        public void Commit(
            string temporaryPath,
            string destinationPath,
            bool destinationExists)
        {
            // The caller states whether the destination exists. File.Replace puts the new content
            // over an existing file without making a backup, while File.Move requires the
            // destination to be absent.
            if (destinationExists)
            {
                File.Replace(temporaryPath, destinationPath, null);
                return;
            }
            File.Move(temporaryPath, destinationPath);
        }
    }
}
