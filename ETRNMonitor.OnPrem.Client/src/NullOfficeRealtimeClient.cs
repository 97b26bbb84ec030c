/*
 * Implements the real-time client as an inert placeholder that never connects, never raises events
 * and returns only empty results, so callers can run without a live channel.
 */
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>Заглушка канала «в реальном времени».</summary>
public sealed class NullOfficeRealtimeClient : IOfficeRealtimeClient, IAsyncDisposable
{
    /// <summary>
    /// Empty add and remove accessors drop subscribers, so no handler on these events is stored or
    /// invoked.
    /// </summary>
    public event EventHandler<OfficeChangeBatchDto>? FeedUpdated { add { } remove { } }

    public event EventHandler? PresenceChanged { add { } remove { } }

    public event EventHandler<string>? Rejected { add { } remove { } }

    public event EventHandler? ConnectionLost { add { } remove { } }

    public event EventHandler? Reconnected { add { } remove { } }

    /// <summary>
    /// Reports disconnected at all times, even after StartAsync.
    /// </summary>
    public bool IsConnected => false;

    /// <summary>
    /// The only state kept here: a value that is set is returned unchanged.
    /// </summary>
    public Guid? SelfClientId { get; set; }

    public IReadOnlyList<DocumentViewerDto> Viewers => Array.Empty<DocumentViewerDto>();

    /// <summary>
    /// Every operation completes immediately and has no effect.
    /// </summary>
    public Task StartAsync(Uri hostUrl, string accessToken, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    public Task ViewDocumentAsync(Guid connectionId, string externalId, string? journeyId, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task LeaveDocumentAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public string ViewersLabel(Guid connectionId, string externalId) => string.Empty;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
