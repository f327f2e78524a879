/*
 * Implements registry access for addresses of the form key path\value name under
 * HKEY_LOCAL_MACHINE, always through the 64-bit registry view. Each call splits the address, then
 * opens the base key and subkey for that call only and disposes them.
 */
using System;
using Microsoft.Win32;

namespace UsbReadOnlyGuard;

internal sealed class WindowsRegistryBackend : IRegistryBackend
{
    public RegistryDwordSnapshot Read(string address)
    {
        string[] parts = Split(address);
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = hive.OpenSubKey(parts[0], false))
        {
            // A missing key or value reads as Exists=false. IsDword is set true, which
            // RegistryPolicyGateway.Matches ignores whenever Exists is false.
            if (key == null || Array.IndexOf(key.GetValueNames(), parts[1]) < 0)
            {
                return new RegistryDwordSnapshot { Exists = false, IsDword = true };
            }
            // A DWORD comes back as Int32; other kinds report IsDword=false with Value 0.
            bool dword = key.GetValueKind(parts[1]) == RegistryValueKind.DWord;
            object value = key.GetValue(parts[1], 0, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return new RegistryDwordSnapshot { Exists = true, IsDword = dword, Value = dword ? Convert.ToInt32(value) : 0 };
        }
    }

    public void WriteDword(string address, int value)
    {
        string[] parts = Split(address);
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = hive.CreateSubKey(parts[0], true))
        {
            key.SetValue(parts[1], value, RegistryValueKind.DWord);
            key.Flush();
        }
    }

    public void Delete(string address)
    {
        string[] parts = Split(address);
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = hive.OpenSubKey(parts[0], true))
        {
            // A missing key or value is not an error, so deleting something already absent does
            // nothing.
            if (key != null)
            {
                key.DeleteValue(parts[1], false);
            }
        }
    }

    private static string[] Split(string address)
    {
        // Splits at the last backslash: SYSTEM\...\StorageDevicePolicies\WriteProtect gives the
        // key path and WriteProtect. Null, a leading backslash or a trailing backslash throws.
        int separator = address == null ? -1 : address.LastIndexOf('\\');
        if (separator <= 0 || separator == address.Length - 1)
        {
            throw new ArgumentException("Invalid registry address.", "address");
        }
        return new[] { address.Substring(0, separator), address.Substring(separator + 1) };
    }
}
