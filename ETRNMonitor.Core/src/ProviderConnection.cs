namespace ETRNMonitor.Core;

/// <summary>A configured ЭТрН provider connection.</summary>
public sealed class ProviderConnection
{
    /// <summary>Local connection identifier.</summary>
    public required Guid ConnectionId { get; init; }

    /// <summary>Current provider implementation identifier.</summary>
    public required string ProviderId { get; init; }

    /// <summary>User-visible name, for example "DiaDoc office".</summary>
    public required string DisplayName { get; set; }

    /// <summary>Whether this connection participates in sync and notifications.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Secret store reference.</summary>
    public required string AuthSecretRef { get; set; }

    /// <summary>Parties the user empowered to create ЭТрН documents.</summary>
    public IReadOnlyList<Party> SelectedParties { get; set; } = Array.Empty<Party>();

    /// <summary>Connection creation time in UTC.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Last metadata update in UTC.</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
