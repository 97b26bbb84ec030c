namespace ETRNMonitor.Core;

/// <summary>
/// One row in the local operator call log: an HTTP request the agent made to the provider API,
/// or an event recorded when something arrived the other way.
/// </summary>
public sealed class OperatorCallLogEntry
{
    /// <summary>Row id; 0 before first insert.</summary>
    public long Id { get; init; }

    /// <summary>When the call started.</summary>
    public DateTimeOffset OccurredAt { get; init; }

    /// <summary>
    /// Direction of this row, from "this machine" point of view:
    /// <c>"sent"</c> — this machine initiated the exchange; <c>"received"</c> — the exchange
    /// arrived from the provider/gateway.
    /// </summary>
    public string Direction { get; init; } = "sent";

    /// <summary>HTTP method for outbound calls (e.g. "GET"/"POST"); the event name for a recorded
    /// event.</summary>
    public string Method { get; init; }

    /// <summary>Endpoint for display.</summary>
    public string Endpoint { get; init; }

    /// <summary>HTTP status from the call, when known.</summary>
    public int? HttpStatus { get; init; }

    /// <summary>True when the call succeeded; null for a purely informational entry.</summary>
    public bool? Ok { get; init; }

    /// <summary>What the call's payload says happened, or a local status label.</summary>
    public string Message { get; init; }

    /// <summary>How long the call took, or null when no round trip was measured.</summary>
    public int? DurationMs { get; init; }

    /// <summary>Correlation ID for grouping records produced by the same logical operation.</summary>
    public string? CorrelationId { get; init; }
}
