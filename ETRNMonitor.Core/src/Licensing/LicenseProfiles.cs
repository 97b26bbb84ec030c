/*
 * Maps any profile string to one of two profiles: a trimmed, case-insensitive "carrier" gives
 * carrier, and anything else, null included, gives forwarder. IsCarrier and Caption both go
 * through Normalize, so an unknown profile is treated and labelled as forwarder.
 */
using System;

namespace ETRNMonitor.Core.Licensing;

public static class LicenseProfiles
{
    public const string Forwarder = "forwarder";
    public const string Carrier = "carrier";

    public static string Normalize(string? profile) =>
        string.Equals(profile?.Trim(), Carrier, StringComparison.OrdinalIgnoreCase)
            ? Carrier
            : Forwarder;

    public static bool IsCarrier(string? profile) =>
        string.Equals(Normalize(profile), Carrier, StringComparison.Ordinal);

    public static string Caption(string? profile) => IsCarrier(profile) ? "Перевозчик" : "Экспедитор";
}
