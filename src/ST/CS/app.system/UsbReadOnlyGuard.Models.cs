/*
 * Serializable data for registry DWORD values, USB disks and per-disk change records. UsbDisk
 * describes one disk and works out whether its attributes may be changed. DiskSnapshot pairs a
 * disk with its earlier read-only flag and its change, verification and restore flags, and it
 * records whether ChangeVerified was actually present in the serialized input.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
// Captures missing values separately from explicit zero values.
[DataContract]
internal sealed class RegistryDwordSnapshot
{
    [DataMember(Order = 1)]
    public bool Exists { get; set; }

    [DataMember(Order = 2)]
    public bool IsDword { get; set; }

    [DataMember(Order = 3)]
    public int Value { get; set; }
}

[DataContract]
internal sealed class UsbDisk
{
    /// <summary>
    /// DataContractSerializer skips constructors, so OnDeserialized below sets the empty-list
    /// default again.
    /// </summary>
    internal UsbDisk()
    {
        DriveLetters = new List<string>();
    }

    [DataMember(Order = 1)]
    public string DevicePath { get; set; }

    [DataMember(Order = 2)]
    public string Identity { get; set; }

    [DataMember(Order = 3)]
    public string Model { get; set; }

    [DataMember(Order = 4)]
    public string SerialNumber { get; set; }

    [DataMember(Order = 5)]
    public long Size { get; set; }

    [DataMember(Order = 6)]
    public List<string> DriveLetters { get; set; }

    [DataMember(Order = 7)]
    public bool IsUsb { get; set; }

    [DataMember(Order = 8)]
    public bool IsSystemRelated { get; set; }

    [DataMember(Order = 9)]
    public string PnpInstanceId { get; set; }

    [DataMember(Order = 10)]
    public bool IsMediaPresent { get; set; }

    [DataMember(Order = 11)]
    public bool IdentityReliable { get; set; }

    [DataMember(Order = 12)]
    public bool SystemAssociationKnown { get; set; }

    [DataMember(Order = 13)]
    public string StorageId { get; set; }

    /// <summary>
    /// True only when all five flags allow it. It is not a data member, so it is worked out from
    /// them again after deserialization rather than stored.
    /// </summary>
    public bool CanChangeAttributes
    {
        get
        {
            return IsUsb
                && !IsSystemRelated
                && IsMediaPresent
                && IdentityReliable
                && SystemAssociationKnown;
        }
    }

    [DataMember(Order = 14)]
    public string SafetyReason { get; set; }

    [DataMember(Order = 15)]
    public uint BusType { get; set; }

    [DataMember(Order = 16)]
    public bool BusTypeKnown { get; set; }

    [DataMember(Order = 17)]
    public int StorageIdFormat { get; set; }

    [DataMember(Order = 18)]
    public bool StorageIdFormatKnown { get; set; }

    public string DriveLetterText
    {
        get
        {
            // Joins the letters with a comma and a space, so E and F become "E, F". A null list
            // gives an empty string.
            return DriveLetters == null ? string.Empty : string.Join(", ", DriveLetters.ToArray());
        }
    }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
        if (DriveLetters == null)
            DriveLetters = new List<string>();
    }
}

[DataContract]
internal sealed class DiskSnapshot
{
    private bool changeVerified;
    private bool isDeserializing;
    private bool serializedChangeVerified;

    [DataMember(Order = 1)]
    public UsbDisk Disk { get; set; }

    [DataMember(Order = 2)]
    public bool WasReadOnly { get; set; }

    [DataMember(Order = 3)]
    public bool ChangeAttempted { get; set; }

    [DataMember(Order = 4)]
    public bool RestoreAttempted { get; set; }

    [DataMember(Order = 5)]
    public bool ChangeVerified
    {
        get { return changeVerified; }
        // The serializer calls this setter only when the member is present in the input, so the
        // flag marks presence, not value. An ordinary assignment outside deserialization never
        // sets it.
        set
        {
            changeVerified = value;
            // Keep sessions without this mandatory field unverified.
            if (isDeserializing)
                serializedChangeVerified = true;
        }
    }

    /// <summary>
    /// Lets callers tell a serialized false from a missing member.
    /// </summary>
    internal bool HasSerializedChangeVerified
    {
        get { return serializedChangeVerified; }
    }

    /// <summary>
    /// Resets both flags before any members are read, because the serializer skips constructors and
    /// field initializers.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
        isDeserializing = true;
        serializedChangeVerified = false;
        changeVerified = false;
    }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
        // Closes the window in which the setter records presence.
        isDeserializing = false;
    }
}
}
