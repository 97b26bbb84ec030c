namespace ETRNMonitor.OnPrem.Client;

/// <summary>Loads and saves the client's settings, the site token included.</summary>
public interface IClientSettingsStore
{
    Task<ClientSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(ClientSettings settings, CancellationToken cancellationToken = default);
}
