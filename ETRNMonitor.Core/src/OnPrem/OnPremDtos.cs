/*
 * Plain data shapes for session requests, session responses and document viewer entries. Caption
 * only mirrors DisplayName.
 */
namespace ETRNMonitor.Core.OnPrem;

public sealed class SessionRequestDto
{
    /// <summary>
    /// ClientId may be absent in a request, while the response always carries a value.
    /// </summary>
    public Guid? ClientId { get; set; }
    public string SiteToken { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
}

public sealed class DocumentViewerDto
{
    public Guid ClientId { get; set; }
    public Guid ConnectionId { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Caption => DisplayName;
}

public sealed class SessionResponseDto
{
    public Guid ClientId { get; set; }
    public string AccessToken { get; set; } = string.Empty;
}
