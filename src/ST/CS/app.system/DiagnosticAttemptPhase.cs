/*
 * Public diagnostic attempt phases numbered 1 to 3; zero is undefined.
 */
namespace UsbReadOnlyGuard
{
public enum DiagnosticAttemptPhase
{
    Started = 1,
    Succeeded = 2,
    Failed = 3
}
}
