using ETRNMonitor.Core.Notifications;

namespace ETRNMonitor.Core.Platform;

/// <summary>
/// Один экземпляр монитора на рабочую сессию: повторный запуск передаёт запрос
/// уже работающему экземпляру, а не поднимает второе ядро.
/// </summary>
public interface ISingleInstance : IDisposable
{
    /// <summary>
    /// Занять единственность в этой сессии. Возвращает false, если экземпляр
    /// уже есть — тогда процессу полагается сообщить ему запрос активации и
    /// закончиться.
    /// </summary>
    bool TryAcquire();

    /// <summary>Сообщить уже работающему экземпляру о запросе активации.</summary>
    void SignalExistingInstance(NotificationActivationPayload payload);

    /// <summary>
    /// Raised in the running instance when a repeated launch passes its activation request on
    /// through SignalExistingInstance.
    /// </summary>
    event EventHandler<ActivationRequestedEventArgs>? ActivationRequested;
}

/// <summary>
/// Carries the activation request that a repeated launch passed on through SignalExistingInstance.
/// </summary>
public sealed class ActivationRequestedEventArgs(NotificationActivationPayload payload) : EventArgs
{
    public NotificationActivationPayload Payload { get; } = payload;
}
