/*
 * Holds one document title received through a connection from a provider: its identifiers, KND
 * code, direction, stage name, signer details, status and counterparty actors.
 */
namespace ETRNMonitor.Core;

public sealed class Title
{
    public required Guid ConnectionId { get; init; }
    public required string ProviderId { get; init; }
    public required string ExternalId { get; init; }
    /// <summary>
    /// TitlePipeline matches titles to stages by this code with ordinal comparison and skips blank
    /// values.
    /// </summary>
    public required string Knd { get; init; }
    public DocumentDirection Direction { get; set; }
    public DateTimeOffset? AppearedAt { get; set; }
    public string? StageName { get; set; }
    public string? SignerName { get; set; }
    public string? SignerInn { get; set; }
    public string? SignerOrganization { get; set; }
    public string? SignerRole { get; set; }
    public TitleStatus Status { get; set; } = TitleStatus.Unknown;
    public IReadOnlyList<StageActor> Counterparties { get; set; } = Array.Empty<StageActor>();
}
