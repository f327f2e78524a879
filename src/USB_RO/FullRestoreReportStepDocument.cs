using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    /// <summary>One action of a full restore report: its target, outcome and, for a failure, the error evidence.</summary>
    [DataContract]
    internal sealed class FullRestoreReportStepDocument
    {
        [DataMember(Order = 1, IsRequired = true)] public string Target { get; set; }
        [DataMember(Order = 2, IsRequired = true)] public string Outcome { get; set; }
        [DataMember(Order = 3, EmitDefaultValue = false)] public string ErrorCode { get; set; }
        [DataMember(Order = 4, EmitDefaultValue = false)] public string ExceptionType { get; set; }
        [DataMember(Order = 5, EmitDefaultValue = false)] public int? NativeErrorCode { get; set; }
        [DataMember(Order = 6, IsRequired = true)] public string ChineseDescription { get; set; }
    }
}
