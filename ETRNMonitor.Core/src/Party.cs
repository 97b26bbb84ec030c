namespace ETRNMonitor.Core;

/// <summary>A legal party of an ЭТрН.</summary>
public sealed record Party
{
    /// <summary>ИНН (10 or 12 digits).</summary>
    public required string Inn { get; init; }

    /// <summary>КПП (9 digits), optional.</summary>
    public string? Kpp { get; init; }

    /// <summary>Display name.</summary>
    public string? Name { get; init; }

    /// <summary>Whether ДокОбор reports that the EDO channel is active.</summary>
    public bool ExchangeEnabled { get; init; }

    /// <summary>Name used in UI.</summary>
    public string? DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(Inn) ? null : Inn.Trim()) : Name.Trim();

    /// <summary>True when either an INN or a provider-given name exists.</summary>
    public bool HasIdentity => DisplayName is not null;
}
