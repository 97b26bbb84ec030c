using ETRNMonitor.Core.Notifications;

namespace ETRNMonitor.Core.Platform;

/// <summary>
/// Доставка OS-уведомления (Windows toast). Недоступность канала — не ошибка
/// монитора: IsSupported=false и причина в DiagnosticReason.
/// </summary>
public interface IOsNotification
{
    /// <summary>Можно ли показывать OS-уведомления на этой машине.</summary>
    bool IsSupported { get; }

    /// <summary>Причина, по которой уведомления недоступны.</summary>
    string? DiagnosticReason { get; }

    /// <summary>Активация из уведомления (клик по toast).</summary>
    event EventHandler<NotificationActivationPayload>? Activated;

    /// <summary>
    /// If notifications are not supported, the result is NotSupported with a reason, not an
    /// exception.
    /// </summary>
    Task<OsNotificationResult> ShowAsync(
        OsNotificationRequest request,
        CancellationToken cancellationToken = default);
}
