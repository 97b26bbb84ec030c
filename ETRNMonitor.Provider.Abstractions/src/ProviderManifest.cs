namespace ETRNMonitor.Provider.Abstractions;

/// <summary>
/// Everything the UI needs to build an "Add source/destination" form for a provider and know whether a
/// given route combination is even possible (Destination Transliteration / Path Mapping are contextual,
/// rendered only when <c>Destination.ProviderId</c> matches <see cref="Id"/>).
/// </summary>
public sealed record ProviderManifest
{
    /// <summary>Machine id of the provider; see <see cref="ProviderIdRules.IsValid"/> for its grammar.</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable name shown in the "Add source/destination" dropdown.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// The form fields, in display order. The UI renders each from its <see cref="AuthField.Kind"/>
    /// and, for paired certificate/key fields, offers to fill both from one PFX at once (see
    /// <c>PfxCertificateParser.PfxContents</c> — the <c>PromptsForCertificateRef</c>/<c>PromptsForPrivateKeyRef</c>
    /// constants sit at the abstraction level as the seam).
    /// </summary>
    public required IReadOnlyList<AuthField> AuthFields { get; init; }
}
