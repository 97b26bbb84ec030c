/*
 * Plain data classes that carry the host's identity, its license and sync status, and its admin
 * settings between the host and its admin UI. HostStatusDto.Caption is the only computed member.
 * AdminConfigDto is the full view of the settings, and AdminConfigUpdateDto lets any of its fields
 * be left out of a request.
 */
namespace ETRNMonitor.Core.OnPrem;

public sealed class HostHelloDto
{
    /// <summary>
    /// These three defaults are filled in by the initializers, so a hello built without setting
    /// them still carries them.
    /// </summary>
    public string Product { get; set; } = "ETRN Monitor";
    public string Role { get; set; } = "host";
    public string Api { get; set; } = "v1";
    /// <summary>
    /// Left unset, this stays Guid.Empty.
    /// </summary>
    public Guid HostId { get; set; }
    public int ListenPort { get; set; }
    public bool LanOpen { get; set; }
    public string? MachineName { get; set; }
}

public sealed class HostStatusDto
{
    public string LicenseState { get; set; } = string.Empty;
    public string Profile { get; set; } = "forwarder";
    public bool CanRunMonitor { get; set; }
    public DateTimeOffset? LastSyncAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>on-prem: hello — по строке на рабочее место лицензии (дашборд учёта лицензии).</summary>
    public int ClientCount { get; set; }
    public int Seats { get; set; }
    public string SyncPhase { get; set; } = string.Empty;
    public IReadOnlyList<string> ClientUrls { get; set; } = Array.Empty<string>();

    /// <summary>Admin UI: адрес прослушивания и порт хоста.</summary>
    public string ListenAddress { get; set; } = string.Empty;
    public int ListenPort { get; set; }
    public Guid HostId { get; set; }
    public bool LanOpen { get; set; }
    /// <summary>Сохранённый ключ лицензии (пустой, если лицензия не вводилась).</summary>
    public string? StoredLicenseKey { get; set; }

    /// <summary>
    /// Built from two fields, for example CanRunMonitor true with LicenseState "active" gives
    /// "CanRunMonitor: да (active)". An empty LicenseState still leaves the brackets:
    /// "CanRunMonitor: нет ()".
    /// </summary>
    public string Caption => "CanRunMonitor: " + (CanRunMonitor ? "да" : "нет") + " (" + LicenseState + ")";
}

public sealed class AdminConfigDto
{
    /// <summary>Адрес прослушивания: 127.0.0.1 (default) или 0.0.0.0.</summary>
    public string ListenAddress { get; set; } = string.Empty;
    public int ListenPort { get; set; }
    /// <summary>
    /// Read-only view of the current token; the update DTO has no token field, only the
    /// RotateSiteToken flag.
    /// </summary>
    public string SiteToken { get; set; } = string.Empty;
    public string DataDirectory { get; set; } = string.Empty;
    public int PollIntervalSeconds { get; set; }
    /// <summary>Порт/адрес применяются после перезапуска сервиса.</summary>
    public bool RequiresRestart { get; set; }
    public Guid HostId { get; set; }
    public bool LanOpen { get; set; }
    /// <summary>Exe/Setup — можно менять URL сайта; Docker — только просмотр.</summary>
    public bool CanChooseSiteChannel { get; set; }
    public IReadOnlyList<string> ClientUrls { get; set; } = Array.Empty<string>();
    public string SiteChannel { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
}

/// <summary>Partial config update для Admin UI.</summary>
public sealed class AdminConfigUpdateDto
{
    public string? ListenAddress { get; set; }
    /// <summary>
    /// Nullable, so an update can carry a port without also carrying an address or interval.
    /// </summary>
    public int? ListenPort { get; set; }
    public int? PollIntervalSeconds { get; set; }
    public bool RotateSiteToken { get; set; }
    public string? SiteChannel { get; set; }
}

public sealed class AdminApplyResultDto
{
    public bool RequiresRestart { get; set; }
    /// <summary>
    /// Empty by default, so a result that never sets it serializes an empty string rather than
    /// null.
    /// </summary>
    public string SiteToken { get; set; } = string.Empty;
}

public sealed class LicenseActivateRequestDto
{
    public string LicenseKey { get; set; } = string.Empty;
}
