/*
 * Data contract for the signed restore handoff manifest. Members 1 to 5 must be present when it is
 * read. Members 6 to 16 are left out of the output when they hold their default value: null, 0 or
 * default(DateTime).
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard;

/// <summary>
/// Signed description of a restore handoff to the backup helper.
/// </summary>
[DataContract]
internal sealed class RestoreHandoffManifest
{
    internal const int CurrentSchemaVersion = 1;

    internal RestoreHandoffManifest()
    {
        // Data contract serializers do not run constructors when reading, so this empty list
        // applies only to manifests built in code. A manifest that is read gets whatever the
        // required OwnedPaths member contains.
        OwnedPaths = new List<string>();
    }

    [DataMember(Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; }

    [DataMember(Order = 2, IsRequired = true)]
    public int ParentProcessId { get; set; }

    [DataMember(Order = 3, IsRequired = true)]
    public DateTime CreatedUtc { get; set; }

    [DataMember(Order = 4, IsRequired = true)]
    public string Token { get; set; }

    [DataMember(Order = 5, IsRequired = true)]
    public List<string> OwnedPaths { get; set; }

    [DataMember(Order = 6, EmitDefaultValue = false)]
    public string ReportId { get; set; }

    [DataMember(Order = 7, EmitDefaultValue = false)]
    public string HelperPath { get; set; }

    [DataMember(Order = 8, EmitDefaultValue = false)]
    public string HelperSha256 { get; set; }

    /// <summary>
    /// A zero HelperLength is not written, and it reads back as 0 when absent.
    /// </summary>
    [DataMember(Order = 9, EmitDefaultValue = false)]
    public long HelperLength { get; set; }

    [DataMember(Order = 10, EmitDefaultValue = false)]
    public string HelperProductVersion { get; set; }

    [DataMember(Order = 11, EmitDefaultValue = false)]
    public string HelperVolumeIdentity { get; set; }

    [DataMember(Order = 12, EmitDefaultValue = false)]
    public string HelperFileIdentity { get; set; }

    [DataMember(Order = 13, EmitDefaultValue = false)]
    public string TokenDirectory { get; set; }

    [DataMember(Order = 14, EmitDefaultValue = false)]
    public string TokenDirectoryVolumeIdentity { get; set; }

    [DataMember(Order = 15, EmitDefaultValue = false)]
    public string TokenDirectoryFileIdentity { get; set; }

    [DataMember(Order = 16, EmitDefaultValue = false)]
    public DateTime ParentProcessStartedUtc { get; set; }
}
