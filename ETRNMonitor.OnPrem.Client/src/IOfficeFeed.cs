using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>Лента документов и событий журнала.</summary>
public interface IOfficeFeed
{
    event EventHandler<OfficeFeedUpdate>? Updated;

    bool HasSnapshot { get; }

    DateTimeOffset? Watermark { get; }

    IReadOnlyList<DocumentListItemDto> Documents { get; }

    IReadOnlyList<EventItemDto> Events { get; }

    Task EnsureSnapshotAsync(CancellationToken cancellationToken);

    Task PullChangesAsync(CancellationToken cancellationToken);

    void Apply(OfficeChangeBatchDto batch);

    void Reset();
}
