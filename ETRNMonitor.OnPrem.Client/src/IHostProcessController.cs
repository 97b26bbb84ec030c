namespace ETRNMonitor.OnPrem.Client;

/// <summary>Starts and stops the host program on this machine.</summary>
public interface IHostProcessController
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopLocalAsync(CancellationToken cancellationToken);
}
