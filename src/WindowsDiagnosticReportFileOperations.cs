/*
 * Performs the file-system steps for writing diagnostic reports through System.IO. It creates
 * files that fail if they already exist, flushes them to disk and moves them into place. It also
 * applies or checks the required access rules on folders and files. Each method is a single direct
 * call with no retries or cleanup.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;

namespace UsbReadOnlyGuard;

internal sealed class WindowsDiagnosticReportFileOperations : IDiagnosticReportFileOperations
{
    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public void CreateSecureDirectory(string path)
    {
        Directory.CreateDirectory(path, SecureStateDirectory.CreateRequiredSecurity());
    }

    public FileAttributes GetAttributes(string path)
    {
        return File.GetAttributes(path);
    }

    public Stream CreateNewFile(string path)
    {
        // CreateNew throws if the path exists, and WriteThrough sends writes past the system
        // cache.
        return new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 4096, FileOptions.WriteThrough);
    }

    public void FlushToDisk(Stream stream)
    {
        // Only a FileStream can be flushed through to disk, so any other stream type is rejected.
        FileStream fileStream = stream as FileStream;
        if (fileStream == null) throw new InvalidOperationException("Diagnostic file stream is invalid.");
        fileStream.Flush(true);
    }

    public void SetSecureDirectory(string path)
    {
        Directory.SetAccessControl(path, SecureStateDirectory.CreateRequiredSecurity());
    }

    public void ValidateSecureDirectory(string path)
    {
        SecureStateDirectory.ValidateRequiredSecurity(Directory.GetAccessControl(path));
    }

    public void SetSecureFile(string path)
    {
        File.SetAccessControl(path, SecureStateFile.CreateRequiredSecurity());
    }

    public void ValidateSecureFile(string path)
    {
        SecureStateFile.ValidateRequiredSecurity(File.GetAccessControl(path));
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public void MoveFile(string temporaryPath, string destinationPath)
    {
        // File.Move throws if the destination already exists, so an existing report is never
        // overwritten.
        File.Move(temporaryPath, destinationPath);
    }

    public void DeleteFile(string path)
    {
        File.Delete(path);
    }
}
