/*
 * Persists client settings as indented camel-case JSON under the app data root, while the site
 * token is kept in a secret store under a configurable key. LoadAsync reads the file and the
 * secret. If a token is still present in the file, LoadAsync moves it into the secret store and
 * rewrites the file without it. SaveAsync first saves or deletes the secret and then rewrites the
 * whole file through a temporary copy.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using ETRNMonitor.Core.OnPrem;
using ETRNMonitor.Core.Platform;

namespace ETRNMonitor.OnPrem.Client;

public sealed class JsonClientSettingsStore(
    IAppDataPaths paths,
    ISecretStore secrets,
    string fileName,
    string secretKey) : IClientSettingsStore
{
    public const string ClientFileName = "client.json";
    /// <summary>
    /// Alternative file name available for the primary constructor's fileName argument.
    /// </summary>
    public const string ConsoleFileName = "console.json";

    /// <summary>
    /// Case-insensitive reading lets a file with differently cased property names still load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IAppDataPaths _paths = paths;
    private readonly ISecretStore _secrets = secrets;
    private readonly string _fileName = fileName;
    private readonly string _secretKey = secretKey;

    /// <summary>
    /// Default wiring: client.json plus the site token secret key.
    /// </summary>
    public JsonClientSettingsStore(IAppDataPaths paths, ISecretStore secrets)
        : this(paths, secrets, ClientFileName, OnPremSecretKeys.SiteToken)
    {
    }

    public async Task<ClientSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var path = _paths.GetAbsolutePath(_fileName);
        var file = new ClientSettingsFile();

        if (File.Exists(path))
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            // A file containing the JSON literal null falls back to default settings instead of
            // null.
            file = JsonSerializer.Deserialize<ClientSettingsFile>(json, Json) ?? new ClientSettingsFile();
        }

        string? stored;
        try
        {
            // A missing file is not an error; the secret is still read, so the token can be
            // present even when the file is not.
            stored = await _secrets.GetAsync(_secretKey, cancellationToken);
        }
        // Нечитаемый секрет считается несохранённым.
        catch (Exception exception) when (exception is Win32Exception or CryptographicException)
        {
            stored = null;
        }

        // A token left in plain text in the file wins over the stored secret: it is saved to the
        // secret store, used as the result and cleared from the file, which is then rewritten, so
        // this happens once.
        if (!string.IsNullOrWhiteSpace(file.SiteToken))
        {
            await _secrets.SaveAsync(_secretKey, file.SiteToken!, cancellationToken);
            stored = file.SiteToken;
            file.SiteToken = null;
            await WriteFileAsync(path, file, cancellationToken);
        }

        // HostName is trimmed and blank becomes null; a missing token or URL becomes an empty
        // string.
        return new ClientSettings
        {
            HostUrl = file.HostUrl ?? string.Empty,
            ClientId = file.ClientId,
            HostId = file.HostId,
            HostName = string.IsNullOrWhiteSpace(file.HostName) ? null : file.HostName.Trim(),
            SiteToken = stored ?? string.Empty,
        };
    }

    public async Task SaveAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A blank token deletes the secret; otherwise it is trimmed before storing, so a later
        // LoadAsync returns the trimmed value.
        if (string.IsNullOrWhiteSpace(settings.SiteToken))
            await _secrets.DeleteAsync(_secretKey, cancellationToken);
        else
            await _secrets.SaveAsync(_secretKey, settings.SiteToken.Trim(), cancellationToken);

        // Creates the app data root so the first save does not fail on a missing directory.
        Directory.CreateDirectory(_paths.RootDirectory);
        var path = _paths.GetAbsolutePath(_fileName);
        // SiteToken is left null here, so the token is never written to the file.
        var file = new ClientSettingsFile
        {
            HostUrl = settings.HostUrl,
            ClientId = settings.ClientId,
            HostId = settings.HostId,
            HostName = string.IsNullOrWhiteSpace(settings.HostName) ? null : settings.HostName.Trim(),
        };
        await WriteFileAsync(path, file, cancellationToken);
    }

    private static async Task WriteFileAsync(
        string path,
        ClientSettingsFile file,
        CancellationToken cancellationToken)
    {
        // The full JSON goes to path.tmp first and is copied over the target only after that write
        // completes, so a failed write leaves the existing file as it was.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(file, Json), cancellationToken);
        File.Copy(temp, path, overwrite: true);
        File.Delete(temp);
    }

    /// <summary>
    /// Shape of the file on disk; SiteToken is only read so that LoadAsync can move a token found
    /// in the file into the secret store.
    /// </summary>
    private sealed class ClientSettingsFile
    {
        public string HostUrl { get; set; } = string.Empty;
        public Guid? ClientId { get; set; }
        public Guid? HostId { get; set; }
        public string? HostName { get; set; }
        public string? SiteToken { get; set; }
    }
}
