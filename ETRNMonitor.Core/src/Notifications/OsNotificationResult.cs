/*
 * Outcome of showing a notification; the factories build the unsupported case with a reason and
 * the shown case without one.
 */
namespace ETRNMonitor.Core.Notifications;

public sealed record OsNotificationResult(
    bool Shown,
    bool IsSupported,
    string? DiagnosticReason)
{
    public static OsNotificationResult NotSupported(string reason)
        => new(Shown: false, IsSupported: false, DiagnosticReason: reason);

    public static OsNotificationResult Displayed()
        => new(Shown: true, IsSupported: true, DiagnosticReason: null);
}
