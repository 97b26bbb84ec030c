using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>
/// The host connection that OfficeFeed reads through; its caller hands it in.
/// GetChangesAsync with a null since returns a snapshot.
/// </summary>
public interface IOnPremGateway
{
    event EventHandler<OfficeChangeBatchDto>? FeedUpdated;

    event EventHandler? Changed;

    bool IsConnected { get; }

    Task<OfficeChangeBatchDto> GetChangesAsync(DateTimeOffset? since, CancellationToken cancellationToken);
}
