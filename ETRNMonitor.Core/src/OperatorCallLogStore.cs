namespace ETRNMonitor.Core;

/// <summary>
/// The operator call log — see <see cref="OperatorCallLogEntry"/>.
/// <see cref="NullOperatorCallLog"/> is the no-op default.
/// </summary>
public interface IOperatorCallLog
{
    /// <summary>Records one call-log row.</summary>
    Task AppendAsync(OperatorCallLogEntry entry, CancellationToken cancellationToken);

    /// <summary>
    /// Returns one page of call-log rows, newest first, with total-count/page metadata.
    /// <paramref name="changesOnly"/> limits the page to rows that indicate a potential state
    /// change. See each implementation's <c>ListAsync</c> for the exact predicate.
    /// </summary>
    Task<OperatorCallLogPage> ListAsync(int page, int pageSize, CancellationToken cancellationToken,
        bool changesOnly = false);
}

/// <summary>No-op operator call log.</summary>
public sealed class NullOperatorCallLog : IOperatorCallLog
{
    /// <summary>Process-wide instance, safe to share.</summary>
    public static NullOperatorCallLog Instance { get; } = new();

    /// <inheritdoc />
    public Task AppendAsync(OperatorCallLogEntry entry, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task<OperatorCallLogPage> ListAsync(int page, int pageSize, CancellationToken cancellationToken,
        bool changesOnly = false) =>
        Task.FromResult(new OperatorCallLogPage { Page = page, PageSize = pageSize });
}
