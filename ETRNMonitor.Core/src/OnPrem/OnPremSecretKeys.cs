namespace ETRNMonitor.Core.OnPrem;

// Ключ секрета контура в ISecretStore: токен сайта. Секрет живёт только в
// ISecretStore.
public static class OnPremSecretKeys
{
    /// <summary>
    /// Only the key name lives here. The token value is read and written through ISecretStore.
    /// </summary>
    public const string SiteToken = "site-token";
}
