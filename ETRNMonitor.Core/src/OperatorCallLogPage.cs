namespace ETRNMonitor.Core;

/// <summary>
/// One page of <see cref="OperatorCallLogEntry"/> rows, newest first, plus the page-size/total
/// counts the screen needs to drive paging without loading the whole log at once.
/// </summary>
public sealed class OperatorCallLogPage
{
    /// <summary>Rows on this page, newest first.</summary>
    public IReadOnlyList<OperatorCallLogEntry> Items { get; init; } = Array.Empty<OperatorCallLogEntry>();

    /// <summary>1-based page number, as requested.</summary>
    public int Page { get; init; }

    /// <summary>The requested page size (rows per page).</summary>
    public int PageSize { get; init; }

    /// <summary>Total rows across all pages (for the page's record count / last-page indicator).</summary>
    public int TotalCount { get; init; }

    /// <summary>Number of pages at <see cref="PageSize"/> rows each (0 for an empty log).</summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 0;
}
