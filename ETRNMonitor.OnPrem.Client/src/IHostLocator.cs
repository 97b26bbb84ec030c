using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>Finds hosts on the local network that answer for the given host id.</summary>
public interface IHostLocator
{
    Task<IReadOnlyList<HostLocatorAnnouncement>> LocateAsync(
        Guid hostId,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
