/*
 * Keeps a client-side list of documents and journal events in step with the host. An initial
 * snapshot, incremental pulls from a watermark and pushed batches all go through one apply
 * routine. A single-slot semaphore serializes every path that applies or clears data, and the
 * dispatcher chooses the thread that performs the mutation, which is the calling thread by
 * default. A batch that changes something produces an OfficeFeedUpdate, raised through Updated
 * after the lock has been released.
 */
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>
/// Documents holds only the items the batch added or updated, not the whole list; NewEvents holds
/// the events to announce.
/// </summary>
public sealed class OfficeFeedUpdate
{
    public bool Snapshot { get; init; }

    public IReadOnlyList<DocumentListItemDto> Documents { get; init; } = Array.Empty<DocumentListItemDto>();

    public IReadOnlyList<EventItemDto> NewEvents { get; init; } = Array.Empty<EventItemDto>();

    public string SyncPhase { get; init; } = string.Empty;
}

/// <summary>
/// Runs work synchronously on the calling thread; InvokeAsync wraps the result in an already
/// completed task.
/// </summary>
public sealed class InlineFeedDispatcher : IFeedDispatcher
{
    public static readonly InlineFeedDispatcher Instance = new();

    public T Invoke<T>(Func<T> work) => work();

    public Task<T> InvokeAsync<T>(Func<T> work) => Task.FromResult(work());
}

/// <summary>Лента документов и событий журнала: снимок и изменения с хоста, а также пуш-обновления.</summary>
public sealed class OfficeFeed : IOfficeFeed
{
    private readonly IOnPremGateway? _gateway;
    private readonly IFeedDispatcher _dispatcher;
    private readonly List<DocumentListItemDto> _documents = [];
    private readonly List<EventItemDto> _events = [];
    /// <summary>
    /// Keyed by connection and journey id, so a document that arrives again is updated in place
    /// instead of being listed twice.
    /// </summary>
    private readonly Dictionary<(Guid ConnectionId, string JourneyId), DocumentListItemDto> _documentIndex = [];
    /// <summary>
    /// Keys of the form connectionId:eventId for events already in the list, used to skip
    /// duplicates.
    /// </summary>
    private readonly HashSet<string> _eventKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys already reported in NewEvents; snapshots keep this set and only Reset clears it, so
    /// each event is announced at most once.
    /// </summary>
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public OfficeFeed(IOnPremGateway? gateway = null, IFeedDispatcher? dispatcher = null)
    {
        _gateway = gateway;
        _dispatcher = dispatcher ?? InlineFeedDispatcher.Instance;

        if (_gateway is null)
            return;

        // Pushed batches are applied directly, while Changed loads a snapshot until one exists and
        // pulls increments after that; both calls are fire-and-forget.
        _gateway.FeedUpdated += (_, batch) => Apply(batch);
        _gateway.Changed += (_, _) =>
        {
            if (!_gateway.IsConnected)
                return;
            if (!HasSnapshot)
                _ = EnsureSnapshotAsync(CancellationToken.None);
            else
                _ = PullChangesAsync(CancellationToken.None);
        };
    }

    public event EventHandler<OfficeFeedUpdate>? Updated;

    public bool HasSnapshot { get; private set; }

    /// <summary>Время сервера последнего применённого пакета; от него запрашиваются изменения.</summary>
    public DateTimeOffset? Watermark { get; private set; }

    public IReadOnlyList<DocumentListItemDto> Documents => _documents;

    public IReadOnlyList<EventItemDto> Events => _events;

    /// <summary>
    /// The early check avoids taking the lock when no work is possible.
    /// </summary>
    public async Task EnsureSnapshotAsync(CancellationToken cancellationToken)
    {
        if (HasSnapshot || _gateway is not { IsConnected: true })
            return;

        OfficeFeedUpdate? result = null;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock, because a concurrent caller may have loaded the
            // snapshot while this one was waiting.
            if (HasSnapshot || _gateway is not { IsConnected: true })
                return;

            // No watermark is passed; HasSnapshot becomes true only if the returned batch is
            // marked as a snapshot.
            var batch = await _gateway.GetChangesAsync(null, cancellationToken);
            result = await _dispatcher.InvokeAsync(() => ApplyUnlocked(batch));
        }
        finally
        {
            _gate.Release();
        }

        // Updated is raised outside the lock, because SemaphoreSlim is not reentrant and a handler
        // that calls back into the feed would otherwise block on it.
        if (result is not null)
            Updated?.Invoke(this, result);
    }

    public async Task PullChangesAsync(CancellationToken cancellationToken)
    {
        if (_gateway is not { IsConnected: true })
            return;

        // Without a snapshot, an incremental pull is replaced by the snapshot load.
        if (!HasSnapshot)
        {
            await EnsureSnapshotAsync(cancellationToken);
            return;
        }

        OfficeFeedUpdate? result = null;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var batch = await _gateway.GetChangesAsync(Watermark, cancellationToken);
            result = await _dispatcher.InvokeAsync(() => ApplyUnlocked(batch));
        }
        finally
        {
            _gate.Release();
        }

        if (result is not null)
            Updated?.Invoke(this, result);
    }

    /// <summary>Применяет пакет изменений и уведомляет подписчиков.</summary>
    public void Apply(OfficeChangeBatchDto batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // Все входы применения пакетов держат единый замок подачи.
        _gate.Wait();
        OfficeFeedUpdate? result;
        try
        {
            result = _dispatcher.Invoke(() => ApplyUnlocked(batch));
        }
        finally
        {
            _gate.Release();
        }

        if (result is not null)
            Updated?.Invoke(this, result);
    }

    public void Reset()
    {
        // Под замком подачи: сброс не вклинивается в обработку пришедшего пакета.
        _gate.Wait();
        try
        {
            // Clearing goes through the dispatcher like any apply, so the collections are touched
            // on the dispatcher's thread.
            _dispatcher.Invoke(() =>
            {
                _documents.Clear();
                _events.Clear();
                _documentIndex.Clear();
                _eventKeys.Clear();
                _toasted.Clear();
                HasSnapshot = false;
                Watermark = null;
                return true;
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Применяет пакет и готовит уведомление об обновлении; вызывается только под замком подачи.</summary>
    private OfficeFeedUpdate? ApplyUnlocked(OfficeChangeBatchDto batch)
    {
        // A snapshot rebuilds the lists but keeps _toasted, so events announced before a resync
        // are not announced again.
        if (batch.Snapshot)
        {
            _documents.Clear();
            _events.Clear();
            _documentIndex.Clear();
            _eventKeys.Clear();
        }

        var touched = new List<DocumentListItemDto>();
        foreach (var document in batch.Documents)
        {
            var key = (document.ConnectionId, document.JourneyId);

            // For a known document, CopyFrom updates the existing instance, so the same object
            // stays in both the list and the index.
            if (_documentIndex.TryGetValue(key, out var known))
            {
                known.CopyFrom(document);
                touched.Add(known);
                continue;
            }

            _documentIndex[key] = document;
            // New documents go to the front and the sort below settles their final position.
            _documents.Insert(0, document);
            touched.Add(document);
        }

        // Newest UpdatedAt first; List.Sort is unstable, so documents with equal times can change
        // relative order.
        if (touched.Count > 0)
            _documents.Sort((left, right) => right.UpdatedAt.CompareTo(left.UpdatedAt));

        var newEvents = new List<EventItemDto>();
        // Events are applied oldest first, so within a batch the appended order follows
        // OccurredAt.
        foreach (var item in batch.Events.OrderBy(value => value.OccurredAt))
        {
            var key = $"{item.ConnectionId:D}:{item.EventId}";
            var isNew = _eventKeys.Add(key);
            if (isNew)
                _events.Add(item);

            // An event is announced when it is flagged Notify, or when it is new in a non-snapshot
            // batch. For example, an unflagged event in a snapshot is added silently, and an
            // incremental batch that repeats it is neither new nor announced.
            if ((item.Notify || (!batch.Snapshot && isNew)) && _toasted.Add(key))
                newEvents.Add(item);
        }

        // Отметка только растёт.
        if (batch.ServerTime > (Watermark ?? DateTimeOffset.MinValue))
            Watermark = batch.ServerTime;

        // An incremental batch that changes nothing returns null and raises no Updated, whereas a
        // snapshot always reports, even when it is empty.
        if (!batch.Snapshot && touched.Count == 0 && newEvents.Count == 0)
            return null;

        // Only a snapshot batch sets this, so incremental pulls stay blocked until one has been
        // applied.
        if (batch.Snapshot)
            HasSnapshot = true;

        return new OfficeFeedUpdate
        {
            Snapshot = batch.Snapshot,
            Documents = touched,
            NewEvents = newEvents,
            SyncPhase = batch.SyncPhase ?? string.Empty,
        };
    }
}
