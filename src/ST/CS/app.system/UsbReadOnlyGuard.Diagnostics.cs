/*
 * Records diagnostic call attempts and failures and renders them as one multi-line technical
 * report. DiagnosticAttempt holds one event of a method call: started, succeeded or failed, with
 * its stage and target, and, when it fails, a captured exception chain and stack text.
 * DiagnosticFailure gathers a failure's error code, stage, target, UTC time, exception text and a
 * copied list of attempts, and ToTechnicalText writes them all out. DiagnosticInlineText serves
 * both types: Require rejects blank or unsafe single-line input when an object is built, and
 * Normalize escapes line breaks, bars and other unsafe characters at output so each value stays on
 * its own line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UsbReadOnlyGuard
{
public sealed class DiagnosticAttempt
{
    /// <summary>
    /// In the short form, the one number serves as both event and method-attempt number, and the
    /// phase follows from succeeded. Stage and target stay empty because requireContext is false,
    /// so only method must be a non-blank single line.
    /// </summary>
    public DiagnosticAttempt(
        int number,
        string method,
        bool succeeded,
        string detail)
        : this(
                number,
                number,
                method,
                succeeded
                    ? DiagnosticAttemptPhase.Succeeded
                    : DiagnosticAttemptPhase.Failed,
                string.Empty,
                string.Empty,
                succeeded,
                detail,
                string.Empty,
                string.Empty,
                false)
    {
    }

    private DiagnosticAttempt(
        int eventNumber,
        int methodAttemptNumber,
        string method,
        DiagnosticAttemptPhase phase,
        string stage,
        string target,
        bool succeeded,
        string detail,
        string exceptionChain,
        string stackTrace,
        bool requireContext)
    {
        // Both counters start at 1, and zero or negative values throw before any property is set.
        if (eventNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(
                "eventNumber",
                "Diagnostic event number must be positive.");
        }

        if (methodAttemptNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(
                "methodAttemptNumber",
                "Method attempt number must be positive.");
        }

        if (!Enum.IsDefined(typeof(DiagnosticAttemptPhase), phase))
            throw new ArgumentOutOfRangeException("phase");

        // Succeeded must be true exactly when the phase is Succeeded, so Started and Failed events
        // always carry false. For example, phase Failed with succeeded set to true throws.
        if ((phase == DiagnosticAttemptPhase.Succeeded) != succeeded ||
            (phase == DiagnosticAttemptPhase.Started && succeeded))
            throw new ArgumentException("Diagnostic phase and success state are inconsistent.", "succeeded");

        EventNumber = eventNumber;
        // Number mirrors EventNumber, so both report the same value.
        Number = eventNumber;
        MethodAttemptNumber = methodAttemptNumber;
        Method = DiagnosticInlineText.Require(method, "method");
        Phase = phase;
        // With requireContext, stage and target must be non-blank single-line text and are stored
        // trimmed. Without it, the text is kept as given and null becomes empty.
        Stage = requireContext
            ? DiagnosticInlineText.Require(stage, "stage")
            : (stage ?? string.Empty);
        Target = requireContext
            ? DiagnosticInlineText.Require(target, "target")
            : (target ?? string.Empty);
        Succeeded = succeeded;
        Detail = detail ?? string.Empty;
        ExceptionChain = exceptionChain ?? string.Empty;
        StackTrace = stackTrace ?? string.Empty;
    }

    public int Number { get; private set; }
    public int EventNumber { get; private set; }
    public int MethodAttemptNumber { get; private set; }
    public string Method { get; private set; }
    public DiagnosticAttemptPhase Phase { get; private set; }
    public string Stage { get; private set; }
    public string Target { get; private set; }
    public bool Succeeded { get; private set; }
    public string Detail { get; private set; }
    public string ExceptionChain { get; private set; }
    public string StackTrace { get; private set; }

    public static DiagnosticAttempt Started(
        int eventNumber,
        int methodAttemptNumber,
        string method,
        string stage,
        string target)
    {
        return new DiagnosticAttempt(
            eventNumber,
            methodAttemptNumber,
            method,
            DiagnosticAttemptPhase.Started,
            stage,
            target,
            false,
            "开始调用",
            string.Empty,
            string.Empty,
            true);
    }

    /// <summary>
    /// A null detail falls back to fixed completion text, but an empty string is kept as empty.
    /// </summary>
    public static DiagnosticAttempt SucceededAttempt(
        int eventNumber,
        int methodAttemptNumber,
        string method,
        string stage,
        string target,
        string detail)
    {
        return new DiagnosticAttempt(
            eventNumber,
            methodAttemptNumber,
            method,
            DiagnosticAttemptPhase.Succeeded,
            stage,
            target,
            true,
            detail ?? "调用完成",
            string.Empty,
            string.Empty,
            true);
    }

    /// <summary>
    /// The exception is turned into text at creation, so the attempt keeps strings rather than the
    /// exception object. A null exception still gives a Failed attempt with placeholder text.
    /// </summary>
    public static DiagnosticAttempt Failed(
        int eventNumber,
        int methodAttemptNumber,
        string method,
        string stage,
        string target,
        Exception exception)
    {
        string exceptionChain;
        string stackTrace;
        CaptureException(exception, out exceptionChain, out stackTrace);
        return new DiagnosticAttempt(
            eventNumber,
            methodAttemptNumber,
            method,
            DiagnosticAttemptPhase.Failed,
            stage,
            target,
            false,
            "调用失败",
            exceptionChain,
            stackTrace,
            true);
    }

    /// <summary>
    /// Walks from the outermost exception through its InnerException links and writes one
    /// "FullTypeName: Message" entry per level. Entries are joined by CRLF, an indented cause label
    /// and CRLF. For example, an InvalidOperationException wrapping an IOException gives two
    /// entries, outer first. The stack text is the outer exception's ToString, which already
    /// includes inner exceptions and their stacks.
    /// </summary>
    private static void CaptureException(
        Exception exception,
        out string exceptionChain,
        out string stackTrace)
    {
        StringBuilder chain = new StringBuilder();
        Exception current = exception;
        if (current == null)
        {
            chain.Append("未提供异常信息");
        }
        while (current != null)
        {
            // The length check puts a separator only between entries, never before the first.
            if (chain.Length > 0)
            {
                chain.Append("\r\n");
                chain.Append("  原因：");
                chain.Append("\r\n");
            }
            chain.Append(current.GetType().FullName);
            chain.Append(": ");
            chain.Append(current.Message ?? string.Empty);
            current = current.InnerException;
        }
        exceptionChain = chain.ToString();
        stackTrace = exception == null ? string.Empty : exception.ToString();
    }
}

public sealed class DiagnosticFailure
{
    private const string NewLine = "\r\n";
    private readonly DiagnosticAttempt[] attempts;

    public DiagnosticFailure(
        string errorCode,
        string stage,
        string target,
        DateTime occurredUtc,
        string exceptionChain,
        string stackTrace,
        IEnumerable<DiagnosticAttempt> attempts)
    {
        ErrorCode = DiagnosticInlineText.Require(errorCode, "errorCode");
        Stage = DiagnosticInlineText.Require(stage, "stage");
        Target = DiagnosticInlineText.Require(target, "target");
        // Only UTC kind is accepted, so a default DateTime, whose kind is Unspecified, throws
        // here. DateTime.MinValue marked as UTC is rejected next as an unset time.
        if (occurredUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "Diagnostic time must be UTC.",
                "occurredUtc");
        }

        if (occurredUtc == DateTime.SpecifyKind(
            DateTime.MinValue,
            DateTimeKind.Utc))
        {
            throw new ArgumentOutOfRangeException(
                "occurredUtc",
                "Diagnostic time is invalid.");
        }

        OccurredUtc = occurredUtc;
        ExceptionChain = exceptionChain ?? string.Empty;
        StackTrace = stackTrace ?? string.Empty;
        // Copied once here, so later changes to the caller's collection do not alter this failure.
        this.attempts = CopyAttempts(attempts);
    }

    public string ErrorCode { get; private set; }
    public string Stage { get; private set; }
    public string Target { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public string ExceptionChain { get; private set; }
    public string StackTrace { get; private set; }

    public DiagnosticAttempt[] Attempts
    {
        // Returns a new array on each read, so replacing or reordering its elements leaves the
        // stored list unchanged.
        get { return (DiagnosticAttempt[])this.attempts.Clone(); }
    }

    public static DiagnosticFailure FromException(
        string errorCode,
        string stage,
        string target,
        Exception exception,
        IEnumerable<DiagnosticAttempt> attempts)
    {
        return FromException(
            errorCode,
            stage,
            target,
            DateTime.UtcNow,
            exception,
            attempts);
    }

    public static DiagnosticFailure FromException(
        string errorCode,
        string stage,
        string target,
        DateTime occurredUtc,
        Exception exception,
        IEnumerable<DiagnosticAttempt> attempts)
    {
        // Builds the same outermost-to-innermost chain format as DiagnosticAttempt, with a
        // placeholder when the exception is null.
        StringBuilder chain = new StringBuilder();
        Exception current = exception;
        if (current == null)
        {
            chain.Append("未提供异常信息");
        }
        while (current != null)
        {
            if (chain.Length > 0)
            {
                chain.Append(NewLine);
                chain.Append("  原因：");
                chain.Append(NewLine);
            }

            chain.Append(current.GetType().FullName);
            chain.Append(": ");
            chain.Append(current.Message ?? string.Empty);
            current = current.InnerException;
        }

        return new DiagnosticFailure(
            errorCode,
            stage,
            target,
            occurredUtc,
            chain.ToString(),
            exception == null ? string.Empty : exception.ToString(),
            attempts);
    }

    /// <summary>
    /// Writes the header lines first: version, round-trip ISO 8601 UTC time, error code, stage and
    /// target. Then comes one line per attempt with its fields joined by the fullwidth bar, each
    /// followed by that attempt's own chain and stack when present. Last come the failure's chain
    /// and stack. Every line ends in CRLF.
    /// </summary>
    public string ToTechnicalText()
    {
        StringBuilder text = new StringBuilder();
        AppendLine(text, "产品版本："
            + DiagnosticInlineText.Normalize("0.9.29 Beta")
            + "（文件版本 "
            + DiagnosticInlineText.Normalize("0.9.29.0")
            + "）");
        AppendLine(text, "UTC 时间："
            + OccurredUtc.ToString(
                "o",
                CultureInfo.InvariantCulture));
        AppendLine(text, "错误代码："
            + DiagnosticInlineText.Normalize(ErrorCode));
        AppendLine(text, "阶段："
            + DiagnosticInlineText.Normalize(Stage));
        AppendLine(text, "目标："
            + DiagnosticInlineText.Normalize(Target));
        AppendLine(text, "尝试记录：");
        // An empty attempt list still gets a placeholder line, so the section is never blank.
        if (attempts.Length == 0)
        {
            AppendLine(text, "  无");
        }
        else
        {
            foreach (DiagnosticAttempt attempt in attempts)
            {
                // Each text field goes through Normalize, which escapes both the ASCII and the
                // fullwidth bar, so no value can add a false field separator. Stage and target are
                // empty for attempts built with the short constructor.
                AppendLine(text,
                    "  #"
                    + attempt.EventNumber.ToString(CultureInfo.InvariantCulture)
                    + "｜方法尝试："
                    + attempt.MethodAttemptNumber.ToString(CultureInfo.InvariantCulture)
                    + "｜阶段："
                    + DiagnosticInlineText.Normalize(attempt.Stage)
                    + "｜目标："
                    + DiagnosticInlineText.Normalize(attempt.Target)
                    + "｜事件："
                    + attempt.Phase.ToString()
                    + "｜方法："
                    + DiagnosticInlineText.Normalize(attempt.Method)
                    + "｜结果："
                    + (attempt.Succeeded ? "成功" : "失败")
                    + "｜说明："
                    + DiagnosticInlineText.Normalize(
                        attempt.Detail));
                if (!string.IsNullOrEmpty(attempt.ExceptionChain))
                {
                    AppendLine(text, "    尝试异常链：");
                    AppendMultiline(text, attempt.ExceptionChain);
                }
                if (!string.IsNullOrEmpty(attempt.StackTrace))
                {
                    AppendLine(text, "    尝试完整堆栈：");
                    AppendMultiline(text, attempt.StackTrace);
                }
            }
        }
        AppendLine(text, "异常链：");
        AppendMultiline(text, ExceptionChain);
        AppendLine(text, "完整堆栈：");
        AppendMultiline(text, StackTrace);
        // Removes only the trailing line breaks, so the text does not end on a blank line, while
        // empty lines inside it are kept.
        return text.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// A null collection means no attempts, and a null element throws ArgumentException naming
    /// attempts. The sequence is read once, in order.
    /// </summary>
    private static DiagnosticAttempt[] CopyAttempts(
        IEnumerable<DiagnosticAttempt> values)
    {
        if (values == null)
            return new DiagnosticAttempt[0];

        List<DiagnosticAttempt> copied = new List<DiagnosticAttempt>();
        foreach (DiagnosticAttempt value in values)
        {
            if (value == null)
            {
                throw new ArgumentException(
                    "Diagnostic attempts cannot contain null.",
                    "attempts");
            }
            copied.Add(value);
        }
        return copied.ToArray();
    }

    private static void AppendLine(StringBuilder text, string value)
    {
        text.Append(value ?? string.Empty);
        text.Append(NewLine);
    }

    private static void AppendMultiline(
        StringBuilder text,
        string value)
    {
        // Null or empty text shows as one placeholder line rather than being left out.
        if (string.IsNullOrEmpty(value))
        {
            AppendLine(text, "  无");
            return;
        }

        // CRLF is replaced first so it becomes one break instead of two, and then lone CR, NEL,
        // line separator and paragraph separator also become LF. For example, a CRLF b gives the
        // lines "  > a" and "  > b", while a trailing LF adds a final "  > " line.
        string normalized = value
            .Replace(NewLine, "\n")
            .Replace("\r", "\n")
            .Replace("\u0085", "\n")
            .Replace("\u2028", "\n")
            .Replace("\u2029", "\n");
        string[] lines = normalized.Split('\n');
        foreach (string line in lines)
        {
            AppendLine(text, "  > "
                + DiagnosticInlineText.Normalize(line));
        }
    }
}

internal static class DiagnosticInlineText
{
    /// <summary>
    /// Throws on null, empty or whitespace-only text, or on any character that IsUnsafe flags, and
    /// returns the value trimmed. The check runs before trimming, so a trailing tab or newline
    /// throws instead of being trimmed away. Because surrogates count as unsafe, characters outside
    /// the Basic Multilingual Plane are rejected too. For example, "  USB1 " returns "USB1".
    /// </summary>
    internal static string Require(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "A single-line diagnostic value is required.",
                parameterName);
        }

        foreach (char character in value)
        {
            if (IsUnsafe(character))
            {
                throw new ArgumentException(
                    "A single-line diagnostic value contains an unsafe character.",
                    parameterName);
            }
        }
        return value.Trim();
    }

    internal static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        StringBuilder text = new StringBuilder(value.Length);
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[index];
            // A valid high-low surrogate pair is copied as it is and the loop skips its second
            // half. A lone surrogate falls through to the unsafe branch.
            if (char.IsHighSurrogate(character)
                && index + 1 < value.Length
                && char.IsLowSurrogate(value[index + 1]))
            {
                text.Append(character);
                text.Append(value[index + 1]);
                index++;
            }
            else if (character == '\r') text.Append("\\r");
            else if (character == '\n') text.Append("\\n");
            else if (character == '\t') text.Append("\\t");
            else if (character == '\0') text.Append("\\0");
            else if (character == '\uFF5C') text.Append("\\uFF5C");
            else if (character == '|') text.Append("\\u007C");
            else if (IsUnsafe(character))
            {
                text.Append("\\u");
                text.Append(((int)character).ToString(
                    "X4",
                    CultureInfo.InvariantCulture));
            }
            else
            {
                text.Append(character);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Flags control characters, any surrogate, and the Format, LineSeparator and
    /// ParagraphSeparator categories. Ordinary spaces are not flagged.
    /// </summary>
    private static bool IsUnsafe(char character)
    {
        UnicodeCategory category = char.GetUnicodeCategory(character);
        return char.IsControl(character)
            || char.IsSurrogate(character)
            || category == UnicodeCategory.Format
            || category == UnicodeCategory.LineSeparator
            || category == UnicodeCategory.ParagraphSeparator;
    }
}
}
