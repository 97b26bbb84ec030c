namespace ETRNMonitor.Core.Platform;

// Автозапуск в рамках учётной записи пользователя.
public interface IAutoStart
{
    /// <summary>
    /// Reports the current autostart setting for this user.
    /// </summary>
    bool IsEnabled();

    void SetEnabled(bool enabled);
}
