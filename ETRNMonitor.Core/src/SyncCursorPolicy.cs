namespace ETRNMonitor.Core;

public sealed class SyncCursor
{
    public required Guid ConnectionId { get; init; }
    public required string ProviderId { get; init; }
    public required Party Party { get; init; }
    public string? OpaqueValue { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? CheckpointAt { get; set; }
    public bool? HasMore { get; set; }
}

public static class SyncCursorPolicy
{
    // true, если курсора нет или у него нет ни значения, ни отметки времени.
    public static bool NeedsLiveTail(SyncCursor? cursor) => cursor is null || (string.IsNullOrWhiteSpace(cursor.OpaqueValue) && !cursor.CheckpointAt.HasValue);

    // Новый курсор с прежними значениями; отметка времени берётся из предыдущего курсора, иначе — now.
    public static SyncCursor LiveTail(Guid connectionId, string providerId, Party party, DateTimeOffset now, SyncCursor? previous = null) => new()
    {
        ConnectionId = connectionId,
        ProviderId = providerId,
        Party = party,
        OpaqueValue = previous?.OpaqueValue,
        CheckpointAt = previous?.CheckpointAt ?? now,
        UpdatedAt = now,
        HasMore = previous?.HasMore,
    };
}
