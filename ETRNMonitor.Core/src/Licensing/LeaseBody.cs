using System;
using System.Collections.Generic;

namespace ETRNMonitor.Core.Licensing;

// Тело леаза — подписанного подтверждения платного доступа.
public sealed class LeaseBody
{
    public required string LicenseId { get; init; }
    public required Guid InstallId { get; init; }

    // Границы срока действия в секундах.
    public required long IssuedAt { get; init; }
    /// <summary>
    /// Unix seconds, the same as IssuedAt and ExpiresAt.
    /// </summary>
    public required long NotBefore { get; init; }
    public required long ExpiresAt { get; init; }

    /// <summary>
    /// A moment in Unix seconds, presumably after ExpiresAt, up to which the lease is still
    /// honoured.
    /// </summary>
    public required long GraceUntil { get; init; }
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
    public required int Seats { get; init; }
    public required int InnSlots { get; init; }

    public required LeaseStatus Status { get; init; }
    /// <summary>
    /// Identifier of the key that signed the lease body. NextKid and NextKey announce the key that
    /// replaces it.
    /// </summary>
    public required string Kid { get; init; }

    public bool? Trial { get; init; }

    // Следующий ключ ротации: идентификатор и публичный ключ.
    public string? NextKid { get; init; }
    public string? NextKey { get; init; }
}
