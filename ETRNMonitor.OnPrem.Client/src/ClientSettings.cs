/*
 * Holds the client's connection settings and treats the client as bound to a host when HostUrl
 * parses as a host base address or HostId is set and not Guid.Empty.
 */
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

public sealed class ClientSettings
{
    public string HostUrl { get; set; } = string.Empty;

    public string SiteToken { get; set; } = string.Empty;

    public Guid? ClientId { get; set; }

    public Guid? HostId { get; set; }

    public string? HostName { get; set; }

    public bool IsBound
        => OnPremUri.TryParseHostBase(HostUrl, out _) || (HostId is { } hostId && hostId != Guid.Empty);

    /// <summary>
    /// IsBound can be true through HostId alone while this still throws, because only an HostUrl
    /// that parses is turned into a Uri.
    /// </summary>
    public Uri ResolveHostUrl()
        => OnPremUri.TryParseHostBase(HostUrl, out var uri)
            ? uri
            : throw new InvalidOperationException("Укажите URL хоста в настройках.");
}
