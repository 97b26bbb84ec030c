using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>Канал «в реальном времени» с хостом: пуш ленты и присутствие на документах.</summary>
public interface IOfficeRealtimeClient
{
    event EventHandler<OfficeChangeBatchDto>? FeedUpdated;

    event EventHandler? PresenceChanged;

    event EventHandler<string>? Rejected;

    event EventHandler? ConnectionLost;

    event EventHandler? Reconnected;

    bool IsConnected { get; }

    Guid? SelfClientId { get; set; }

    IReadOnlyList<DocumentViewerDto> Viewers { get; }

    Task StartAsync(Uri hostUrl, string accessToken, CancellationToken cancellationToken);

    Task StopAsync();

    Task ViewDocumentAsync(Guid connectionId, string externalId, string? journeyId, CancellationToken cancellationToken);

    Task LeaveDocumentAsync(CancellationToken cancellationToken);

    string ViewersLabel(Guid connectionId, string externalId);
}
