namespace ETRNMonitor.Core;

/// <summary>Local agent settings.</summary>
public sealed class AgentSettings
{
    /// <summary>Polling interval in seconds.</summary>
    public int PollIntervalSeconds { get; set; } = 20;

    /// <summary>UTC time of last background heartbeat (interactive sync or 12-hour tick).</summary>
    public DateTimeOffset? LastLicenseHeartbeatAt { get; set; }

    /// <summary>UTC time of last update-api.json check.</summary>
    public DateTimeOffset? LastUpdateCheckAt { get; set; }

    /// <summary>Snooze: do not show optional update until <see cref="UpdateSnoozeUntil"/>.</summary>
    public DateTimeOffset? UpdateSnoozeUntil { get; set; }

    /// <summary>"Don't remind me about this version" — do not show this version until superseded.</summary>
    public string? HiddenUpdateVersion { get; set; }
}
