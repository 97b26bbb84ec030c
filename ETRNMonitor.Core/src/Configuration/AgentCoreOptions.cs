/*
 * Builds the pair of base URLs the core uses for license and update calls. Resolve picks a channel
 * from the site channel argument or the ETRN_SITE_CHANNEL variable and maps it to production or
 * local through NormalizeChannel. It then takes the preset or supplied URL of that channel for
 * both APIs. Finally it lets ETRN_LICENSE_API_BASE and ETRN_UPDATES_API_BASE replace each address
 * separately. Because AllowsChannelChoice is false, the channel stays production unless a caller
 * passes allowChoice true.
 */
namespace ETRNMonitor.Core.Configuration;

// Конфигурация ядра монитора: базовые адреса API лицензий и обновлений.
// Канал по умолчанию — production; выбор канала в этой сборке отключён.
public sealed class AgentCoreOptions
{
    public const string LicenseApiBaseEnvironmentVariable = "ETRN_LICENSE_API_BASE";
    public const string UpdatesApiBaseEnvironmentVariable = "ETRN_UPDATES_API_BASE";
    public const string SiteChannelEnvironmentVariable = "ETRN_SITE_CHANNEL";
    public const string ProductionChannel = "production";
    public const string LocalChannel = "local";
    public const string DefaultProductionUrl = "https://vendor.example/";
    public const string DefaultLocalUrl = "http://127.0.0.1:8080/";

    /// <summary>
    /// Both URLs pass through HttpsUri.RequireAgentApiBase with their parameter names, so Resolve
    /// results and the static presets all go through the same check.
    /// </summary>
    public AgentCoreOptions(Uri licenseApiBaseUrl, Uri updatesApiBaseUrl)
    {
        LicenseApiBaseUrl = HttpsUri.RequireAgentApiBase(
            licenseApiBaseUrl,
            nameof(licenseApiBaseUrl));
        UpdatesApiBaseUrl = HttpsUri.RequireAgentApiBase(
            updatesApiBaseUrl,
            nameof(updatesApiBaseUrl));
    }

    public Uri LicenseApiBaseUrl { get; }
    public Uri UpdatesApiBaseUrl { get; }

    // Выбор канала отключён: без явного разрешения всегда используется production.
    public static bool AllowsChannelChoice => false;

    /// <summary>
    /// Reads the channel and address overrides from the process environment alone, with no site
    /// channel and no custom URLs.
    /// </summary>
    public static AgentCoreOptions LoadDefault() => Resolve(null);

    public static AgentCoreOptions FromEnvironment(
        Func<string, string?> getEnvironmentVariable)
        => Resolve(null, getEnvironmentVariable: getEnvironmentVariable);

    public static AgentCoreOptions Resolve(
        string? siteChannel,
        string? productionUrl = null,
        string? localUrl = null,
        Func<string, string?>? getEnvironmentVariable = null,
        bool? allowChoice = null)
    {
        // A null delegate falls back to the real process environment, so a caller can inject its
        // own lookup instead.
        getEnvironmentVariable ??= Environment.GetEnvironmentVariable;
        var allow = allowChoice ?? AllowsChannelChoice;
        // An explicit site channel wins unless it is null or whitespace; otherwise the environment
        // variable is used, and it may itself be null.
        var rawChannel = FirstNonEmpty(
            siteChannel,
            getEnvironmentVariable(SiteChannelEnvironmentVariable));
        var options = ForChannel(NormalizeChannel(rawChannel, allow), productionUrl, localUrl);

        // Переменные окружения переопределяют адреса поверх выбранного канала;
        // не заданный адрес берётся из канала.
        var licenseOverride = ReadBase(getEnvironmentVariable(LicenseApiBaseEnvironmentVariable));
        var updatesOverride = ReadBase(getEnvironmentVariable(UpdatesApiBaseEnvironmentVariable));
        // With neither override set, the channel instance is returned unchanged instead of being
        // built a second time.
        if (licenseOverride is null && updatesOverride is null) return options;
        // Example: on the production channel with only ETRN_UPDATES_API_BASE set, the license URL
        // stays the production one and the updates URL becomes the override.
        return new AgentCoreOptions(
            licenseOverride ?? options.LicenseApiBaseUrl,
            updatesOverride ?? options.UpdatesApiBaseUrl);
    }

    /// <summary>
    /// With choice disabled, any input, null or "local" included, becomes production. With choice
    /// enabled, only a trimmed, case-insensitive "production" stays production; for example "
    /// Production " gives production, while null, empty or "staging" gives local.
    /// </summary>
    public static string NormalizeChannel(string? value, bool? allowChoice = null)
    {
        if (!(allowChoice ?? AllowsChannelChoice))
            return ProductionChannel;
        return string.Equals(value?.Trim(), ProductionChannel, StringComparison.OrdinalIgnoreCase)
            ? ProductionChannel
            : LocalChannel;
    }

    private static AgentCoreOptions ForChannel(
        string channel,
        string? productionUrl,
        string? localUrl)
    {
        // A custom URL replaces the preset only when it is non-blank, and a non-absolute one
        // throws ArgumentException from ReadBase; the chosen URL then serves both APIs.
        var production = ReadBase(productionUrl) ?? Production.LicenseApiBaseUrl;
        var local = ReadBase(localUrl) ?? LocalCabinet.LicenseApiBaseUrl;
        var effective = string.Equals(channel, LocalChannel, StringComparison.Ordinal)
            ? local
            : production;
        return new AgentCoreOptions(effective, effective);
    }

    private static string? FirstNonEmpty(string? first, string? second)
    {
        if (!string.IsNullOrWhiteSpace(first)) return first;
        return second;
    }

    /// <summary>
    /// Returns null for blank input so callers can fall back with ??, and trims the value before
    /// parsing it.
    /// </summary>
    private static Uri? ReadBase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
            throw new ArgumentException("Agent API base URL must be an absolute URI.");
        return uri;
    }

    public static AgentCoreOptions Placeholders { get; } =
        new(
            licenseApiBaseUrl: new Uri(
                "https://license.example.invalid/"),
            updatesApiBaseUrl: new Uri(
                "https://my.example.invalid/"));

    public static AgentCoreOptions Production { get; } =
        new(
            licenseApiBaseUrl: new Uri("https://vendor.example/"),
            updatesApiBaseUrl: new Uri("https://vendor.example/"));

    public static AgentCoreOptions LocalCabinet { get; } =
        new(
            licenseApiBaseUrl: new Uri("http://127.0.0.1:8080/"),
            updatesApiBaseUrl: new Uri("http://127.0.0.1:8080/"));
}
