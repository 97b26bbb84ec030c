/*
 * Implements host lookup that always completes at once with an empty list of announcements and
 * ignores the host id, timeout and cancellation token.
 */
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>Заглушка поиска хоста: ничего не находит.</summary>
public sealed class NullHostLocator : IHostLocator
{
    public static NullHostLocator Instance { get; } = new();

    public Task<IReadOnlyList<HostLocatorAnnouncement>> LocateAsync(
        Guid hostId,
        TimeSpan timeout,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<HostLocatorAnnouncement>>(Array.Empty<HostLocatorAnnouncement>());
}
