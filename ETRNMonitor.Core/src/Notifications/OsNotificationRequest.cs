/*
 * Carries the title, body and click payload for one OS notification.
 */
namespace ETRNMonitor.Core.Notifications;

public sealed record OsNotificationRequest(
    string Title,
    string Body,
    NotificationActivationPayload Payload);
