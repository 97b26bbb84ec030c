/*
 * Data classes for provider connections: a provider module lists the auth fields it needs, and a
 * saved connection lists its INNs and organizations. Request and response bodies cover
 * authenticating with secrets, saving the chosen parties, toggling Enabled and simulating a
 * status. Only ConnectionItemDto.Caption and PartyDto.Caption compute anything; the rest is plain
 * data with non-null defaults on strings and lists.
 */
namespace ETRNMonitor.Core.OnPrem;

public sealed class AuthFieldDto
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public bool Required { get; set; }
}

public sealed class ProviderModuleDto
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a module that sets no fields still gives an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<AuthFieldDto> AuthFields { get; set; } = Array.Empty<AuthFieldDto>();
}

public sealed class ConnectionItemDto
{
    public Guid ConnectionId { get; set; }
    public string ProviderId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public IReadOnlyList<string> Inns { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PartyDto> Organizations { get; set; } = Array.Empty<PartyDto>();
    public bool Enabled { get; set; }
    public string? Login { get; set; }
    public bool HasStoredPassword { get; set; }
    public bool SessionActive { get; set; }
    public string? SessionMessage { get; set; }

    /// <summary>
    /// DisplayName "Main", Enabled false and Inns ["1", "2"] give "Main (выкл.) · 1, 2". With
    /// Enabled true and no INNs, the caption is just "Main".
    /// </summary>
    public string Caption => DisplayName + (Enabled ? string.Empty : " (выкл.)")
                                         + (Inns.Count == 0 ? string.Empty : " · " + string.Join(", ", Inns));
}

public sealed class PartyDto
{
    public string Inn { get; set; } = string.Empty;
    public string? Kpp { get; set; }
    public string? Name { get; set; }
    public bool ExchangeEnabled { get; set; }
    /// <summary>Человекочитаемая подпись для галочки (название · ИНН).</summary>
    public string Caption => (Name ?? Inn) + " · " + Inn;
}

public sealed class ConnectionAuthRequestDto
{
    public string ProviderId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike the Guid on the save request, so an auth request can come without a
    /// connection id.
    /// </summary>
    public Guid? ConnectionId { get; set; }
    /// <summary>
    /// Keys are compared ordinally, so "Token" and "token" are two separate secrets.
    /// </summary>
    public Dictionary<string, string> Secrets { get; set; } = new(StringComparer.Ordinal);
}

public sealed class ConnectionAuthResponseDto
{
    public string ProviderId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public Guid ConnectionId { get; set; }
    public IReadOnlyList<PartyDto> Organizations { get; set; } = Array.Empty<PartyDto>();
    public string? Message { get; set; }
    public string? FieldKey { get; set; }
}

public sealed class ConnectionSaveRequestDto
{
    public string ProviderId { get; set; } = string.Empty;
    public Guid ConnectionId { get; set; }
    public IReadOnlyList<PartyDto> SelectedParties { get; set; } = Array.Empty<PartyDto>();
    public string? DisplayName { get; set; }
    /// <summary>
    /// The initializer makes a request that omits Enabled come out as true.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public sealed class EnabledRequestDto
{
    public bool Enabled { get; set; }
}

public sealed class SimulateStatusRequestDto
{
    public string? ExternalId { get; set; }
}
