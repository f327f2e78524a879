/*
 * Turns the backup helper's command line into a parent process ID, a canonical manifest path and
 * the token embedded in the manifest's file name. TryParse accepts exactly three arguments and
 * builds through the constructor. The constructor repeats the path check, so instances created
 * directly obey the same rules. A manifest path must be rooted, free of wildcards and already in
 * full form. Its name must be full-restore-handoff-, then 64 token characters, then .json, and the
 * token must pass RestoreHandoffToken.IsValid.
 */
using System;
using System.Globalization;
using System.IO;

namespace UsbReadOnlyGuard;

/// <summary>
/// Parses and validates one backup-helper argument array exactly.
/// </summary>
internal sealed class RestoreHandoffArguments
{
    private const string OperationName = "--complete-restore-handoff";
    private const string ManifestFilePrefix = "full-restore-handoff-";
    private const string ManifestFileSuffix = ".json";
    private const int TokenLength = 64;

    internal RestoreHandoffArguments(int parentProcessId, string signedManifestPath)
    {
        if (parentProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException("parentProcessId");
        }
        string canonicalPath;
        string token;
        if (!TryCanonicalManifestPath(signedManifestPath, out canonicalPath, out token))
        {
            throw new ArgumentException(
                "A canonical signed manifest path is required.",
                "signedManifestPath");
        }
        ParentProcessId = parentProcessId;
        SignedManifestPath = canonicalPath;
        Token = token;
    }

    internal int ParentProcessId { get; private set; }

    internal string SignedManifestPath { get; private set; }

    internal string Token { get; private set; }

    internal static bool TryParse(string[] args, out RestoreHandoffArguments value)
    {
        value = null;
        int processId;
        string canonicalPath;
        string token;
        // NumberStyles.None allows digits only, so "+42" and " 42" fail; zero fails the positive
        // check.
        if (args == null
            || args.Length != 3
            || !string.Equals(args[0], OperationName, StringComparison.Ordinal)
            || !int.TryParse(
                args[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out processId)
            || processId <= 0
            || !TryCanonicalManifestPath(args[2], out canonicalPath, out token))
        {
            return false;
        }
        value = new RestoreHandoffArguments(processId, canonicalPath);
        return true;
    }

    private static bool TryCanonicalManifestPath(
        string candidate,
        out string canonical,
        out string token)
    {
        canonical = null;
        token = null;
        if (string.IsNullOrWhiteSpace(candidate)
            || candidate.IndexOf('*') >= 0
            || candidate.IndexOf('?') >= 0)
        {
            return false;
        }
        try
        {
            if (!Path.IsPathRooted(candidate))
            {
                return false;
            }
            canonical = Path.GetFullPath(candidate);
            // Rejects anything GetFullPath would rewrite apart from letter case, so C:\a\..\b\x or
            // a drive-less \b\x fails. The stored path keeps GetFullPath's casing.
            if (!string.Equals(canonical, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string name = Path.GetFileName(canonical);
            // The length must be 21 + 64 + 5 = 90 characters, so the token is exactly the 64
            // characters between prefix and suffix.
            if (!name.StartsWith(ManifestFilePrefix, StringComparison.Ordinal)
                || !name.EndsWith(ManifestFileSuffix, StringComparison.Ordinal)
                || name.Length != ManifestFilePrefix.Length
                    + TokenLength
                    + ManifestFileSuffix.Length)
            {
                return false;
            }
            token = name.Substring(
                ManifestFilePrefix.Length,
                TokenLength);
            return RestoreHandoffToken.IsValid(token);
        }
        catch (ArgumentException)
        {
            // The path APIs throw these exceptions for malformed or overlong input; each is
            // reported as a non-canonical path instead of propagating.
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
        catch (PathTooLongException)
        {
            return false;
        }
    }
}
