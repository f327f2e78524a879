/*
 * Static helpers that turn audit events, byte counts, exceptions and delete results into Chinese
 * display text for the audit forms. Time and Device format single fields. Operation and Result map
 * enum values to labels, with Result adding a repeat count for collapsed reads. Detail builds a
 * two-line summary of one event, and Bytes scales a size into binary units. FullError walks an
 * exception chain, and DeleteFailures lists files that a delete left unprocessed. The methods
 * share no state and can be called in any order.
 */
using System;
using System.Globalization;
using System.Text;

namespace UsbReadOnlyGuard
{
    internal static class AuditLogText
    {
        internal static string Time(DateTime utc)
        {
            // The input is treated as UTC. ToLocalTime also treats a value of unspecified kind as
            // UTC, so callers must not pass local times.
            return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.CurrentCulture);
        }

        internal static string Device(string deviceId)
        {
            // A null id is treated as empty and gets the unknown-device label. Ids of up to 12
            // characters are shown whole. A 20-character id shows only its last 8 characters after
            // an ellipsis prefix.
            string value = deviceId ?? string.Empty;
            if (value.Length <= 12)
            {
                return value.Length == 0 ? "未知 USB 设备" : value;
            }
            return "USB设备 …" + value.Substring(value.Length - 8);
        }

        internal static string Operation(UsbAuditOperation value)
        {
            // Any value not listed here, including future enum members, falls to the generic
            // "other" label.
            switch (value)
            {
                case UsbAuditOperation.Read:
                    return "读取";
                case UsbAuditOperation.Write:
                    return "写入";
                case UsbAuditOperation.Delete:
                    return "删除";
                case UsbAuditOperation.Rename:
                    return "重命名";
                case UsbAuditOperation.Format:
                    return "格式化";
                case UsbAuditOperation.Close:
                    return "关闭句柄";
                default:
                    return "其他";
            }
        }

        internal static string Result(UsbAuditEvent item)
        {
            string label;
            switch (item.Result)
            {
                case UsbAuditResult.Success:
                    label = "成功";
                    break;
                case UsbAuditResult.Failure:
                    label = "失败";
                    break;
                default:
                    label = "未知";
                    break;
            }
            // The count is appended only for successful reads with a count above 1. A count of 3
            // gives the success label followed by "repeated 3 times".
            if (item.Operation == UsbAuditOperation.Read
                && item.Result == UsbAuditResult.Success
                && item.RepeatCount > 1)
            {
                label += "（重复 " + item.RepeatCount.ToString(
                    CultureInfo.CurrentCulture) + " 次）";
            }
            return label;
        }

        internal static string Detail(UsbAuditEvent item)
        {
            // Blank AccessMask and DeviceId values get placeholders so no field is left empty. The
            // event's own Id is placed after the Windows record id, as the fifth field.
            return string.Format(CultureInfo.CurrentCulture,
                "事件号：{0}  |  进程号：{1}  |  访问掩码：{2}  |  Windows 记录 ID：{3}" +
                "\r\n日志记录 ID：{4}  |  设备标识：{5}",
                item.EventId, item.ProcessId,
                string.IsNullOrWhiteSpace(item.AccessMask) ? "无" : item.AccessMask,
                item.EventRecordId, item.Id,
                string.IsNullOrWhiteSpace(item.DeviceId) ? "未知" : item.DeviceId);
        }

        internal static string Bytes(long value)
        {
            // Each threshold is a power of 1024, and "0.##" keeps at most two decimals. For
            // example, 1536 gives 1.5 KB and 1073741824 gives 1 GB.
            double bytes = Math.Max(0L, value);
            if (bytes >= 1024.0 * 1024.0 * 1024.0)
            {
                return (bytes / (1024.0 * 1024.0 * 1024.0))
                    .ToString("0.##", CultureInfo.CurrentCulture) + " GB";
            }
            if (bytes >= 1024.0 * 1024.0)
            {
                return (bytes / (1024.0 * 1024.0))
                    .ToString("0.##", CultureInfo.CurrentCulture) + " MB";
            }
            if (bytes >= 1024.0)
            {
                return (bytes / 1024.0).ToString("0.##", CultureInfo.CurrentCulture) + " KB";
            }
            // Values below 1024 are printed as a whole number of bytes.
            return value.ToString(CultureInfo.CurrentCulture) + " 字节";
        }

        internal static string FullError(string title, Exception exception)
        {
            StringBuilder result = new StringBuilder();
            result.Append(title);
            Exception current = exception;
            int depth = 0;
            // The loop stops after 8 levels to bound the text length. The first level is labelled
            // as the cause and each later one as an inner cause.
            while (current != null && depth < 8)
            {
                result.Append("\r\n");
                result.Append(depth == 0 ? "原因：" : "内部原因：");
                result.Append(current.GetType().FullName);
                result.Append("（HRESULT 0x");
                // The HRESULT is printed as eight uppercase hex digits using invariant culture, so
                // negative codes keep their full 32-bit form.
                result.Append(current.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
                result.Append("）");
                result.Append("：");
                result.Append(current.Message);
                // The call-site line is added only when a stack trace exists. An exception that
                // was created but never thrown has none.
                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    result.Append("\r\n");
                    result.Append("调用位置：");
                    result.Append(current.StackTrace);
                }
                current = current.InnerException;
                depth++;
            }
            return result.ToString();
        }

        internal static string DeleteFailures(AuditDeleteResult result)
        {
            // A null result or an empty list returns an empty string, so callers can append the
            // output to a message without checking first.
            if (result == null || result.FailedFiles.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder text = new StringBuilder();
            text.Append("\r\n\r\n未处理文件详情：");
            foreach (AuditDeleteFailure failure in result.FailedFiles)
            {
                text.Append("\r\n- ");
                // Blank names and diagnostics get placeholders, so each failed file still produces
                // one complete line.
                text.Append(string.IsNullOrWhiteSpace(failure.FileName)
                    ? "未知文件" : failure.FileName);
                text.Append("：");
                text.Append(string.IsNullOrWhiteSpace(failure.Diagnostic)
                    ? "未提供原因" : failure.Diagnostic);
            }
            return text.ToString();
        }
    }
}
