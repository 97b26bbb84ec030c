namespace ETRNMonitor.Core;

public interface IOperatorCallLog
{
    /// <summary>
    /// Appends a record of one exchange with the operator. OperatorCallDirections gives the
    /// direction.
    /// </summary>
    Task AppendAsync(OperatorCallLogEntry entry, CancellationToken cancellationToken);

    /// <summary>
    /// changesOnly is meant to limit the list to entries with changes.
    /// </summary>
    Task<OperatorCallLogPage> ListAsync(
        int page,
        int pageSize,
        CancellationToken cancellationToken,
        bool changesOnly = false);
}

/// <summary>
/// String values of the call direction that are written to the log.
/// </summary>
public static class OperatorCallDirections
{
    public const string Sent = "sent";
    public const string Received = "received";
}
