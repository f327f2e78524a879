/*
 * Blocks writes to removable devices through Microsoft Defender Device Control, except for
 * approved USB disks, and can later hand the settings back. Apply builds a groups document and a
 * rules document from the approved PnP instance IDs, writes them into a secured folder beside the
 * state directory and validates them. It then points three Defender policy registry values at
 * them. Before any registry write it stores an ownership record holding the original values, and
 * it refuses to proceed when the values show a policy it did not write. RestoreOwnedSettings puts
 * back only the values still pointing at its files, then removes the files and the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml.Linq;
using Microsoft.Win32;

namespace UsbReadOnlyGuard;

internal sealed class MicrosoftDefenderDeviceControlEnforcer : IDeviceControlEnforcer
{
    internal const string EnabledValue = @"SOFTWARE\Policies\Microsoft\Windows Defender\Features\DeviceControlEnabled";
    internal const string GroupsValue = @"SOFTWARE\Policies\Microsoft\Windows Defender\Device Control\Policy Groups\PolicyGroups";
    internal const string RulesValue = @"SOFTWARE\Policies\Microsoft\Windows Defender\Device Control\Policy Rules\PolicyRules";
    internal const string PolicyDirectoryName = "DefenderDeviceControlPolicies";

    /// <summary>
    /// These fixed identifiers tie the rules document to the groups document: the rule includes the
    /// first group and excludes the second.
    /// </summary>
    private const string AllRemovableGroup = "{A3D46888-6B98-45EB-9FC1-6D5E215ED0A1}";
    private const string ApprovedGroup = "{7F3DC653-EEAB-4CC8-A502-6EDEB9B31E5A}";
    private const string WriteRule = "{B8B0A50E-07AC-4628-A7EE-FE21D12C2E61}";
    private const string WriteEntry = "{B97222B0-0E43-4D68-88C2-3439C97CFBB4}";

    private readonly string policyDirectory;
    private readonly string groupsPath;
    private readonly string rulesPath;
    private readonly IDeviceControlRegistry registry;
    private readonly IDefenderDeviceControlOwnershipStore ownership;
    private readonly IDefenderPolicyValidator validator;
    /// <summary>
    /// Held by Apply and RestoreOwnedSettings so a restore cannot interleave with a half-written
    /// policy.
    /// </summary>
    private readonly object sync = new object();

    internal MicrosoftDefenderDeviceControlEnforcer(
        string stateDirectory,
        IDeviceControlRegistry registry,
        IDefenderDeviceControlOwnershipStore ownership,
        IDefenderPolicyValidator validator)
    {
        if (string.IsNullOrWhiteSpace(stateDirectory)) throw new ArgumentException("State directory is required.", nameof(stateDirectory));
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (ownership == null) throw new ArgumentNullException(nameof(ownership));
        if (validator == null) throw new ArgumentNullException(nameof(validator));

        this.registry = registry;
        this.ownership = ownership;
        this.validator = validator;
        // The policy folder is a sibling of the state directory. For a state directory
        // D:\Prod\state it is D:\Prod\DefenderDeviceControlPolicies; a drive root such as D:\ has
        // no parent and is rejected.
        string productRoot = Path.GetDirectoryName(Path.GetFullPath(stateDirectory));
        if (string.IsNullOrEmpty(productRoot)) throw new ArgumentException("State directory has no product root.", nameof(stateDirectory));
        this.policyDirectory = Path.Combine(productRoot, PolicyDirectoryName);
        this.groupsPath = Path.Combine(policyDirectory, "talrano-device-groups.xml");
        this.rulesPath = Path.Combine(policyDirectory, "talrano-device-rules.xml");
    }

    /// <summary>
    /// An empty approved list yields only the all-removable group and a rule with no exclusion, so
    /// no removable device is exempt.
    /// </summary>
    public void FreezeAll() { Apply(new List<UsbDisk>()); }
    public void ApplyApproved(IList<UsbDisk> approvedDevices)
    {
        if (approvedDevices == null) throw new ArgumentNullException(nameof(approvedDevices));
        Apply(approvedDevices);
    }

    public void RestoreOwnedSettings()
    {
        lock (sync)
        {
            DefenderDeviceControlOwnership owned;
            // No ownership record means nothing was taken over, so there is nothing to restore.
            if (!ownership.TryLoad(out owned)) return;
            // An invalid or inactive record is refused, because restoring from it could write
            // wrong values.
            if (DefenderDeviceControlOwnershipValidator.GetError(owned) != null || !owned.Active)
                throw new SecurityException("Defender Device Control ownership evidence is invalid.");

            bool externalChange = false;
            // The compound |= always evaluates its right side, so both string values are restored
            // where they are still ours, even when the first was changed externally.
            externalChange |= !RestoreIfOwned(GroupsValue, owned.GroupsPath, owned.OriginalGroups);
            externalChange |= !RestoreIfOwned(RulesValue, owned.RulesPath, owned.OriginalRules);
            RegistryValueSnapshot currentEnabled = registry.Read(EnabledValue);
            // An enabled value of 1 counts as ours and is put back. Any other value must equal the
            // original, or it counts as an external change.
            if (MatchesDword(currentEnabled, 1)) registry.Restore(EnabledValue, owned.OriginalEnabled);
            else if (!Matches(currentEnabled, owned.OriginalEnabled)) externalChange = true;
            // Throwing here keeps the ownership record and the policy files, so the evidence
            // survives and a later call can retry.
            if (externalChange)
                throw new InvalidOperationException("检测到外部 Defender Device Control 设置变更；已保留外部设置和产品所有权证据。");

            // Files are removed only after all registry values point away from them. An access
            // error from File.Delete propagates and leaves the ownership record in place.
            TryDeletePolicyFile(groupsPath);
            TryDeletePolicyFile(rulesPath);
            TryDeleteEmptyPolicyDirectory();
            ownership.Delete();
        }
    }

    private void Apply(IList<UsbDisk> approvedDevices)
    {
        lock (sync)
        {
            // This runs before any ownership record, file or registry value is written.
            validator.DemandSupported();
            // The record with the original values is saved before the first registry write, so a
            // crash partway through still leaves enough information to restore.
            DefenderDeviceControlOwnership owned = EnsureOwnership();
            VerifyStillOwned(owned);
            IList<string> normalizedIds = GetApprovedPnpIds(approvedDevices);
            XDocument groups = BuildGroups(normalizedIds);
            // The flag must agree with BuildGroups. The exclusion refers to the approved group,
            // which exists only when the list is non-empty.
            XDocument rules = BuildRules(normalizedIds.Count != 0);
            EnsureSecurePolicyDirectory();
            WriteAtomic(groupsPath, groups);
            WriteAtomic(rulesPath, rules);
            validator.Validate(groupsPath, rulesPath);
            registry.WriteDword(EnabledValue, 1);
            registry.WriteString(GroupsValue, groupsPath);
            registry.WriteString(RulesValue, rulesPath);
            // Reading the three values back confirms the writes landed. A mismatch throws and
            // leaves PolicyCommitted false.
            if (!MatchesDword(registry.Read(EnabledValue), 1)
                || !MatchesString(registry.Read(GroupsValue), groupsPath)
                || !MatchesString(registry.Read(RulesValue), rulesPath))
                throw new IOException("Microsoft Defender Device Control policy activation could not be verified.");
            // From this point on, VerifyStillOwned requires all three values to be exactly ours
            // rather than either ours or the original.
            owned.PolicyCommitted = true;
            ownership.Save(owned);
        }
    }

    private DefenderDeviceControlOwnership EnsureOwnership()
    {
        DefenderDeviceControlOwnership owned;
        if (ownership.TryLoad(out owned))
        {
            // A stored record must also name the same file paths this instance computed, so a
            // record written for another location is refused.
            if (DefenderDeviceControlOwnershipValidator.GetError(owned) != null || !owned.Active || !PathEquals(owned.GroupsPath, groupsPath) || !PathEquals(owned.RulesPath, rulesPath))
                throw new SecurityException("Defender Device Control ownership evidence is not trusted.");
            return owned;
        }
        RegistryValueSnapshot enabled = registry.Read(EnabledValue);
        RegistryValueSnapshot groups = registry.Read(GroupsValue);
        RegistryValueSnapshot rules = registry.Read(RulesValue);
        // Without a record, any existing groups or rules value, or an enabled value other than 1,
        // is read as an administrator's policy and stops the takeover. An enabled value of exactly
        // 1 on its own is accepted and saved as the original.
        if (groups.Exists || rules.Exists || (enabled.Exists && !MatchesDword(enabled, 1)))
            throw new InvalidOperationException("检测到现有的 Microsoft Defender Device Control 管理策略；为避免覆盖管理员设置，已保持全局只读并停止接管。");
        owned = new DefenderDeviceControlOwnership
        {
            SchemaVersion = 1,
            Active = true,
            OriginalEnabled = enabled,
            OriginalGroups = groups,
            OriginalRules = rules,
            GroupsPath = groupsPath,
            RulesPath = rulesPath,
            PolicyCommitted = false
        };
        ownership.Save(owned);
        return owned;
    }

    private void VerifyStillOwned(DefenderDeviceControlOwnership state)
    {
        RegistryValueSnapshot enabled = registry.Read(EnabledValue);
        RegistryValueSnapshot groups = registry.Read(GroupsValue);
        RegistryValueSnapshot rules = registry.Read(RulesValue);
        bool owned;
        // Before commit, a crash may have left any mix of original and new values, so each value
        // may be either. Example: enabled already 1, groups pointing at our file and rules still
        // original passes, while a groups path pointing elsewhere fails.
        if (!state.PolicyCommitted)
            owned = (Matches(enabled, state.OriginalEnabled) || MatchesDword(enabled, 1))
                && (Matches(groups, state.OriginalGroups) || MatchesString(groups, state.GroupsPath))
                && (Matches(rules, state.OriginalRules) || MatchesString(rules, state.RulesPath));
        else
            owned = MatchesDword(enabled, 1)
                && MatchesString(groups, state.GroupsPath)
                && MatchesString(rules, state.RulesPath);
        if (!owned) throw new InvalidOperationException("Microsoft Defender Device Control 设置已被外部管理员修改；已保留外部设置并拒绝覆盖。");
    }

    private bool RestoreIfOwned(string address, string expectedPath, RegistryValueSnapshot original)
    {
        RegistryValueSnapshot current = registry.Read(address);
        // Returns true when the value was ours and has been restored, or when it already equals
        // the original. False means something else set it.
        if (MatchesString(current, expectedPath)) { registry.Restore(address, original); return true; }
        return Matches(current, original);
    }

    private static IList<string> GetApprovedPnpIds(IList<UsbDisk> devices)
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UsbDisk disk in devices)
        {
            // One unusable entry rejects the whole list rather than silently dropping a device
            // from the exemption.
            if (disk == null || !disk.IsUsb || !disk.IdentityReliable || string.IsNullOrWhiteSpace(disk.PnpInstanceId))
                throw new InvalidOperationException("An approved USB device has no reliable PnP identity.");
            // IDs are trimmed, deduplicated case-insensitively and then sorted, so the same set
            // always gives the same document. Example: inputs 'usb\a ', 'USB\A' and 'usb\b' give
            // 'usb\a' and 'usb\b', keeping the first spelling seen.
            seen.Add(disk.PnpInstanceId.Trim());
        }
        List<string> result = new List<string>(seen);
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static XDocument BuildGroups(IList<string> approved)
    {
        // The first group always matches all removable media devices. The approved group, with one
        // InstancePathId per ID, is added only when there are IDs.
        XElement groupsRoot = new XElement("Groups",
            new XElement("Group", new XAttribute("Id", AllRemovableGroup), new XAttribute("Type", "Device"),
                new XElement("MatchType", "MatchAny"),
                new XElement("DescriptorIdList", new XElement("PrimaryId", "RemovableMediaDevices"))));
        if (approved.Count != 0)
        {
            XElement ids = new XElement("DescriptorIdList");
            foreach (string id in approved) ids.Add(new XElement("InstancePathId", id));
            groupsRoot.Add(new XElement("Group", new XAttribute("Id", ApprovedGroup), new XAttribute("Type", "Device"),
                new XElement("MatchType", "MatchAny"), ids));
        }
        return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), groupsRoot);
    }

    private static XDocument BuildRules(bool hasApproved)
    {
        XElement rules = new XElement("PolicyRule",
            new XAttribute("Id", WriteRule),
            new XElement("Name", "数据取证USB未授权设备禁止写入"),
            new XElement("IncludedIdList", new XElement("GroupId", AllRemovableGroup)));
        if (hasApproved) rules.Add(new XElement("ExcludedIdList", new XElement("GroupId", ApprovedGroup)));
        // The single Deny entry applies to the included group, with the approved group listed as
        // excluded when it is present. Its option and mask values are written exactly as given.
        rules.Add(new XElement("Entry", new XAttribute("Id", WriteEntry), new XElement("Type", "Deny"),
            new XElement("Options", "0"), new XElement("AccessMask", "2")));
        return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("PolicyRules", rules));
    }

    private static void WriteAtomic(string path, XDocument document)
    {
        // A random suffix in the same folder keeps the temporary name unique, and CreateNew fails
        // rather than reusing an existing file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                document.Save(writer, SaveOptions.DisableFormatting);
                writer.Flush();
                // Flush(true) pushes the bytes to disk, so the swap happens only after the content
                // is stored.
                stream.Flush(true);
            }
            // Replace needs an existing target, so Move is used for the first write.
            if (File.Exists(path)) File.Replace(temporary, path, null, true);
            else File.Move(temporary, path);
        }
        finally
        {
            // After a successful swap the temporary file is already gone, and Delete on a missing
            // file does nothing. After a failure this removes the leftover file, ignoring any
            // error.
            try { File.Delete(temporary); } catch { }
        }
    }

    private static void TryDeletePolicyFile(string path)
    {
        // File.Delete ignores a missing file but throws when the folder is gone, which is why
        // these catches exist. Other errors propagate.
        try { File.Delete(path); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    private void EnsureSecurePolicyDirectory()
    {
        if (!Directory.Exists(policyDirectory))
        {
            DirectoryInfo directory = new DirectoryInfo(policyDirectory);
            // A new folder gets the required security when it is created; an existing folder is
            // only checked, not reset.
            directory.Create(SecureStateDirectory.CreateRequiredSecurity());
        }
        FileAttributes attributes = File.GetAttributes(policyDirectory);
        // A reparse point such as a junction could redirect the policy files elsewhere, so it is
        // refused, as is any path that is not a directory.
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new SecurityException("Defender Device Control policy directory is unsafe.");
        SecureStateDirectory.ValidateRequiredSecurity(Directory.GetAccessControl(policyDirectory,
            System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner));
    }

    private void TryDeleteEmptyPolicyDirectory()
    {
        try
        {
            // The folder is deleted only when it is empty, and non-recursively, so any other files
            // placed there are left alone.
            if (Directory.Exists(policyDirectory) && Directory.GetFileSystemEntries(policyDirectory).Length == 0)
                Directory.Delete(policyDirectory, false);
        }
        catch (DirectoryNotFoundException) { }
    }

    private static bool MatchesDword(RegistryValueSnapshot value, int expected)
    {
        return value != null && value.Exists && value.Kind == (int)RegistryValueKind.DWord && value.DwordValue == expected;
    }

    private static bool MatchesString(RegistryValueSnapshot value, string expected)
    {
        return value != null && value.Exists && value.Kind == (int)RegistryValueKind.String && PathEquals(value.StringValue, expected);
    }

    private static bool Matches(RegistryValueSnapshot left, RegistryValueSnapshot right)
    {
        // Every field is compared, with ordinal case-sensitive strings. Path comparison is left to
        // MatchesString.
        return left != null && right != null && left.Exists == right.Exists && left.Kind == right.Kind
            && left.DwordValue == right.DwordValue && string.Equals(left.StringValue, right.StringValue, StringComparison.Ordinal);
    }

    private static bool PathEquals(string left, string right)
    {
        // Full paths are compared case-insensitively. A null or malformed path makes GetFullPath
        // throw and counts as no match.
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException) { return false; }
    }
}
