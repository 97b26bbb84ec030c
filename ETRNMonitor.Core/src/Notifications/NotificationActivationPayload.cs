/*
 * Describes what a notification click should open, and converts it to and from text. A payload
 * either only shows the window, with no connection id, or points at a document by connection id
 * and external id, with an optional event id. Format gives the short toast form and FormatProtocol
 * the URI form, both built from the same escaped query. TryParse reads either form as well as bare
 * "show", quoted text and scheme variants. FromProcessArguments scans the command line with
 * TryParse and falls back to showing the window, so bad input never throws there.
 */
namespace ETRNMonitor.Core.Notifications;

/// <summary>
/// Активация из OS-уведомления: что открыть по клику — только окно
/// или конкретный документ подключения.
/// </summary>
public sealed record NotificationActivationPayload
{
    public const string Scheme = "etrn-activate";
    public const string Version = "v1";
    public const string ShowWindowToken = "show";

    public static NotificationActivationPayload ShowWindow { get; } =
        new(connectionId: null, externalId: null, eventId: null);

    /// <summary>
    /// Example: (null, null, null) is the show-window case, (id, " ", null) throws for a blank
    /// externalId, and (null, "x", null) throws because a document field has no connection. Blank
    /// strings are stored as null.
    /// </summary>
    public NotificationActivationPayload(Guid? connectionId, string? externalId, string? eventId)
    {
        if (connectionId is null)
        {
            if (!string.IsNullOrWhiteSpace(externalId) || !string.IsNullOrWhiteSpace(eventId))
                throw new ArgumentException("Document fields require a ConnectionId.");
        }
        else if (string.IsNullOrWhiteSpace(externalId))
        {
            throw new ArgumentException("externalId is required when ConnectionId is set.", nameof(externalId));
        }

        ConnectionId = connectionId;
        ExternalId = string.IsNullOrWhiteSpace(externalId) ? null : externalId;
        EventId = string.IsNullOrWhiteSpace(eventId) ? null : eventId;
    }

    public Guid? ConnectionId { get; }
    public string? ExternalId { get; }
    public string? EventId { get; }

    public bool IsShowWindowOnly => ConnectionId is null;

    public static NotificationActivationPayload ForDocument(
        Guid connectionId,
        string externalId,
        string? eventId = null) =>
        new(connectionId, externalId, eventId);

    /// <summary>
    /// Короткий payload для Windows Toast activation: "show" или etrn-activate/v1?query.
    /// </summary>
    public string Format()
    {
        if (IsShowWindowOnly) return ShowWindowToken;
        // Example: externalId "a b" with no event id gives etrn-activate/v1?connectionId=<guid in
        // D format>&externalId=a%20b.
        return $"{Scheme}/{Version}?{FormatQuery()}";
    }

    /// <summary>Полный URI-вид для публичного URL-протокола.</summary>
    public string FormatProtocol()
    {
        if (IsShowWindowOnly) return $"{Scheme}://{ShowWindowToken}";
        return $"{Scheme}://{Version}?{FormatQuery()}";
    }

    private string FormatQuery()
    {
        // The null-forgiving operators rely on the constructor, where a set ConnectionId always
        // comes with a non-blank ExternalId, and on both callers reaching this only when
        // ConnectionId is set.
        var query = $"connectionId={Uri.EscapeDataString(ConnectionId!.Value.ToString("D"))}" +
                    $"&externalId={Uri.EscapeDataString(ExternalId!)}";
        if (EventId is not null)
            query += $"&eventId={Uri.EscapeDataString(EventId)}";
        return query;
    }

    /// <summary>
    /// Из командной строки процесса, поднятого по клику на toast. Неверный или
    /// отсутствующий payload не ошибка — просто показывается окно.
    /// </summary>
    public static NotificationActivationPayload FromProcessArguments(
        IReadOnlyList<string> args)
    {
        if (args is null) return ShowWindow;
        // The first pass prefers a document payload, so an earlier bare "show" or empty argument
        // does not hide a later document link.
        foreach (var arg in args)
        {
            if (TryParse(arg, out var payload) && payload is not null
                && !payload.IsShowWindowOnly)
            {
                return payload;
            }
        }

        // The second pass takes any parsable argument, which by now can only be a show-window
        // payload.
        foreach (var arg in args)
        {
            if (TryParse(arg, out var payload) && payload is not null)
                return payload;
        }

        return ShowWindow;
    }

    public static NotificationActivationPayload Parse(string raw)
    {
        if (!TryParse(raw, out var payload) || payload is null)
            throw new FormatException("Invalid notification activation payload.");
        return payload;
    }

    public static bool TryParse(string? raw, out NotificationActivationPayload? payload)
    {
        payload = null;
        if (raw is null) return false;

        // Quotes are removed after trimming, so a quoted shell argument still matches, and an
        // empty result counts as show-window.
        var trimmed = raw.Trim().Trim('"');
        if (trimmed.Length == 0
            || string.Equals(trimmed, ShowWindowToken, StringComparison.OrdinalIgnoreCase))
        {
            payload = ShowWindow;
            return true;
        }

        if (!TryStripScheme(trimmed, out var rest)) return false;
        if (rest.Length == 0
            || string.Equals(rest, ShowWindowToken, StringComparison.OrdinalIgnoreCase))
        {
            payload = ShowWindow;
            return true;
        }

        // Only the v1 form followed by a query is accepted; any other version returns false.
        if (!rest.StartsWith(Version + "?", StringComparison.Ordinal)) return false;
        var query = ParseQuery(rest[(Version.Length + 1)..]);
        // connectionId must parse as a GUID and must not be Guid.Empty.
        if (!query.TryGetValue("connectionId", out var rawId)
            || !Guid.TryParse(rawId, out var connectionId)
            || connectionId == Guid.Empty)
        {
            return false;
        }

        if (!query.TryGetValue("externalId", out var externalId)
            || string.IsNullOrWhiteSpace(externalId))
        {
            return false;
        }

        query.TryGetValue("eventId", out var eventId);

        // Any ArgumentException from the constructor becomes a false result, so TryParse reports
        // failure without throwing.
        try
        {
            payload = ForDocument(connectionId, externalId, eventId);
            return true;
        }
        catch (ArgumentException)
        {
            payload = null;
            return false;
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Ordinal keys make parameter names case-sensitive, a repeated key keeps its last value,
        // and pairs without '=' or without a name are skipped.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var pairs = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var idx = pair.IndexOf('=');
            if (idx <= 0) continue;
            var key = Uri.UnescapeDataString(pair[..idx]);
            var value = Uri.UnescapeDataString(pair[(idx + 1)..]);
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Accepts the scheme, matched case-insensitively, followed by "://", ":/", or a single ':' or
    /// '/' plus any further slashes; for example "etrn-activate:v1?x" leaves "v1?x". On failure
    /// rest is reset to the input.
    /// </summary>
    private static bool TryStripScheme(string raw, out string rest)
    {
        rest = raw;
        if (!raw.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return false;
        rest = raw[Scheme.Length..];
        if (rest.StartsWith("://", StringComparison.Ordinal))
        {
            rest = rest[3..];
            return true;
        }

        if (rest.StartsWith(":/", StringComparison.Ordinal))
        {
            rest = rest[2..];
            return true;
        }

        if (rest.StartsWith(':') || rest.StartsWith('/'))
        {
            rest = rest[1..].TrimStart('/');
            return true;
        }

        rest = raw;
        return false;
    }
}
