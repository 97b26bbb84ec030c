namespace ETRNMonitor.Provider.Abstractions;

/// <summary>
/// A provider-side tenant/organisation reference (a FEPS organisation for FSNET).
/// </summary>
/// <remarks>
/// Moved out of the FSNET schema codegen into the abstractions library: it is a pure business
/// reference with no schema types in it, and
/// <c>ISourceConnector.EnumerateOrganizationsAsync</c> is a provider-neutral "enumerate visible
/// tenants" — the web layer can use it without taking a dependency on
/// the generated FSNET schema package.
/// </remarks>
/// <param name="Inn">10-digit INN for legal entities, 12-digit INN for individuals.</param>
/// <param name="Kpp">9-digit KPP — meaningful for legal entities only.</param>
/// <param name="Name">Full official name for legal entities, combined name for individuals; absent when the provider can't tell yet (e.g. an identifier for someone who hasn't connected a certificate as themselves).</param>
/// <param name="ExchangeEnabled">Whether this tenant is switched on for electronic message exchange.</param>
public sealed record ProviderOrganization
{
    /// <summary>
    /// Inn is required but its length isn't checked here. Kpp and Name may be null, for example an
    /// individual has no KPP.
    /// </summary>
    public required string Inn { get; init; }
    public string? Kpp { get; init; }
    public string? Name { get; init; }
    /// <summary>
    /// If the provider doesn't set ExchangeEnabled, it defaults to false, so an unset tenant reads
    /// as switched off.
    /// </summary>
    public bool ExchangeEnabled { get; init; }
}
