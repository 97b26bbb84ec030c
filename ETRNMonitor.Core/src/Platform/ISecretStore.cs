/*
 * Async storage of secret strings by key; GetAsync returns a nullable string, so a lookup can
 * yield null.
 */
namespace ETRNMonitor.Core.Platform;

public interface ISecretStore
{
    Task SaveAsync(string key, string secret, CancellationToken cancellationToken = default);

    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
