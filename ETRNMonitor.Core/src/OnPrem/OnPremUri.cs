namespace ETRNMonitor.Core.OnPrem;

/// <summary>
/// Разбор URL общего host'а для rich-клиента и вкладки «Подключение».
/// </summary>
public static class OnPremUri
{
    public const int DefaultPort = 7431;
    public const string DefaultListenAddress = "127.0.0.1";

    /// <summary>
    /// Built from DefaultListenAddress and DefaultPort; both Try methods return it as the out value
    /// when they fail.
    /// </summary>
    public static Uri DefaultLoopback { get; } = new("http://127.0.0.1:7431/");

    /// <summary>Абсолютный URL общего host'а: только http(s).</summary>
    public static Uri RequireHostBase(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Scheme is compared case-insensitively; relative URIs and other schemes such as ftp are
        // rejected.
        if (!uri.IsAbsoluteUri || (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Host URL must be an absolute http(s) URI.", nameof(uri));
        }

        return uri;
    }

    /// <summary>
    /// Разобрать адрес host'а: на другом ПК достаточно поля «Общий host» и порта —
    /// схема и путь добираются здесь, без ручной склейки http://.
    /// </summary>
    public static bool TryParseHostBase(string value, out Uri uri)
    {
        // Set before any check, so callers get a usable URI even when false is returned.
        uri = DefaultLoopback;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out var parsed))
        {
            try
            {
                uri = RequireHostBase(parsed);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;

        return TryFromHostPort(text, DefaultPort.ToString(), out uri);
    }

    public static bool TryFromHostPort(string host, string portText, out Uri uri)
    {
        uri = DefaultLoopback;
        if (string.IsNullOrWhiteSpace(host)) return false;
        var trimmed = host.Trim();
        // A full URL in the host field is parsed on its own, and portText is ignored.
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return TryParseHostBase(trimmed, out uri);
        // Unparsable or out-of-range ports fall back to 7431, so "abc", "0" or "70000" all give
        // 7431.
        if (!int.TryParse(portText?.Trim(), out var port) || port is < 1 or > 65535)
            port = DefaultPort;
        var authority = trimmed.Contains(':') && !trimmed.StartsWith('[') ? "[" + trimmed + "]" : trimmed;
        return TryParseHostBase("http://" + authority + ":" + port + "/", out uri);
    }

    /// <summary>Короткая подпись endpoint для UI.</summary>
    public static string FormatEndpoint(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Example: "pc1  порт 7431", with two spaces.
        return uri.Host + "  порт " + uri.Port;
    }

    public static string FormatEndpoint(string clientUrl)
        => TryParseHostBase(clientUrl, out var uri) ? FormatEndpoint(uri) : clientUrl;

    public static bool IsLoopback(Uri uri) => uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>`/api/*` на общем host'е.</summary>
    public static Uri Api(Uri host, string path)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("API path is required.", nameof(path));
        return new Uri(host.AbsoluteUri.EndsWith('/') ? host : new Uri(host.AbsoluteUri + "/"), path.TrimStart('/'));
    }
}
