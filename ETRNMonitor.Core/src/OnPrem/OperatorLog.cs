/*
 * A single operator log entry and one page of entries. Each entry formats its own time label and a
 * one-line result for display.
 */
using System.Linq;

namespace ETRNMonitor.Core.OnPrem;

public sealed class OperatorLogItemDto
{
    public long Id { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public string Direction { get; set; } = string.Empty;
    public string DirectionLabel { get; set; } = string.Empty;
    public string? Method { get; set; }
    public string MethodLabel { get; set; } = string.Empty;
    public string? Endpoint { get; set; }
    public int? HttpStatus { get; set; }
    public bool? Ok { get; set; }
    public string? Message { get; set; }
    public int? DurationMs { get; set; }
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Unset time gives an empty label; any other time is shown in the local zone.
    /// </summary>
    public string TimeLabel => OccurredAt == default ? string.Empty : OccurredAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// Null Ok means unknown and does not count as a failure.
    /// </summary>
    public bool IsFailure => Ok == false;

    public string ResultLabel
    {
        get
        {
            // Исходящее сообщение не имеет факта доставки — только поставлено в обмен.
            if (string.Equals(Direction, "sent", StringComparison.OrdinalIgnoreCase))
                return Message ?? string.Empty;
            // The HTTP status is shown only when Ok is false, for example 500, "Timeout" and 120
            // give "500 · Timeout · 120 мс". With Ok true the same entry shows "Timeout · 120 мс".
            var status = Ok == false ? HttpStatus?.ToString() : null;
            var elapsed = DurationMs is { } ms ? ms + " мс" : null;
            // Null or blank parts are dropped, so no stray separators appear.
            return string.Join(" · ", new[] { status, Message, elapsed }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }
}

public sealed class OperatorLogPageDto
{
    public IReadOnlyList<OperatorLogItemDto> Items { get; set; } = Array.Empty<OperatorLogItemDto>();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}
