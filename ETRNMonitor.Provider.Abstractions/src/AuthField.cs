namespace ETRNMonitor.Provider.Abstractions;

/// <summary>
/// A form field a source/destination provider needs to enter to authenticate with the provider.
/// Two like fields a provider publishes — <see cref="AuthFieldKind.PersonalCertificateRef"/> and
/// <see cref="AuthFieldKind.PrivateKeyRef"/> — are how the UI recognises a client-certificate block
/// and offers to pull both from a PFX in one go.
/// </summary>
/// <param name="Key">Stable machine key, snake_case; what <see cref="Credentials.Values"/> is keyed by.</param>
/// <param name="Label">The label shown next to the field in the Add/Edit modal.</param>
/// <param name="Kind">How the field is entered / rendered.</param>
/// <param name="Required">Whether the field must be filled in before connecting.</param>
/// <param name="Secret"><c>true</c> for passwords / tokens / key material — masked, and kept out of logs and routine exports.</param>
public sealed record AuthField
{
    /// <summary>
    /// Required and init-only, so a field can't be built without a key, label and kind. Key is
    /// compared to NeedSecondFactor.FieldKey and used to index credential values.
    /// </summary>
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required AuthFieldKind Kind { get; init; }
    /// <summary>
    /// Both flags default to false when left unset, so any field that holds a secret has to set
    /// Secret explicitly.
    /// </summary>
    public bool Required { get; init; }
    public bool Secret { get; init; }
}
