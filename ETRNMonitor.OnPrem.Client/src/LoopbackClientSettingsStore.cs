/*
 * Wraps another settings store so that the host URL is always the default loopback address, on
 * load and on save, whatever value is stored or passed in.
 */
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>
/// Хранилище настроек, которое всегда подставляет локальный (loopback) адрес хоста.
/// </summary>
public sealed class LoopbackClientSettingsStore(IClientSettingsStore inner) : IClientSettingsStore
{
    private readonly IClientSettingsStore _inner = inner;

    public async Task<ClientSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _inner.LoadAsync(cancellationToken);
        settings.HostUrl = OnPremUri.DefaultLoopback.ToString();
        return settings;
    }

    public Task SaveAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The caller's settings object is changed in place before it is passed on, so after the
        // call it also shows the loopback URL.
        settings.HostUrl = OnPremUri.DefaultLoopback.ToString();
        return _inner.SaveAsync(settings, cancellationToken);
    }
}
