namespace ETRNMonitor.Core.Platform;

/// <summary>
/// Граница хоста трея: закрытие главного окна сворачивает его в трей,
/// а не завершает процесс.
/// </summary>
public interface ITrayHost
{
    /// <summary>
    /// Shows the main window again after HideMainWindow.
    /// </summary>
    void ShowMainWindow();

    /// <summary>Убирает только главное окно — процесс и
    /// монитор продолжают работу.</summary>
    void HideMainWindow();

    /// <summary>Единственный способ выхода из процесса.</summary>
    void Exit();
}
