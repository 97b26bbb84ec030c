using System.Text.RegularExpressions;
using ETRNMonitor.Core;

namespace ETRNMonitor.Provider.Abstractions;

/// <summary>
/// The shared id grammar for both manifest <see cref="ProviderManifest.Id"/> and a route's
/// <see cref="TransferProvider.Source.ProviderId"/> / <c>Destination.ProviderId</c> — one rule in one
/// place so they can't drift.
/// </summary>
public static partial class ProviderIdRules
{
    /// <summary>
    /// The id must start with a lowercase ASCII letter, followed by lowercase letters, digits or
    /// hyphens. "fsnet-2" passes, while "2fsnet", "FSNET" and "fs_net" fail. A trailing hyphen is
    /// allowed.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdRegex();

    /// <returns><c>true</c> when the string is a valid provider id.</returns>
    public static bool IsValid(string providerId) =>
        !string.IsNullOrWhiteSpace(providerId) && IdRegex().IsMatch(providerId);
}
