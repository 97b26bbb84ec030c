/*
 * Declares the contract a provider plugs in through: a module gives its id, describes its sign-in
 * fields and creates one client per connection id. The client authenticates with a set of named
 * secrets, then pulls changes in batches, each batch carrying the cursor for the next
 * PullChangesAsync call.
 */
using ETRNMonitor.Core;

namespace ETRNMonitor.Provider.Abstractions;

public sealed record PullChangesResult
{
    public required IReadOnlyList<EtrnEvent> Events { get; init; }
    public required IReadOnlyList<Document> Documents { get; init; }
    public required IReadOnlyList<Title> Titles { get; init; }
    /// <summary>
    /// Value to pass to the next PullChangesAsync call; when HasMore is true, more batches remain
    /// to be read.
    /// </summary>
    public required SyncCursor NextCursor { get; init; }
    public required bool HasMore { get; init; }
    public bool InitialLoad { get; init; }
    public DateOnly? LoadingDay { get; init; }
    public bool DayCompleted { get; init; }
}

public interface IEtrnProviderClient
{
    Guid ConnectionId { get; }
    bool IsAuthenticated { get; }

    Task<AuthResult> AuthenticateAsync(
        IReadOnlyDictionary<string, string> secrets,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ProviderOrganization>> ListOrganizationsAsync(CancellationToken cancellationToken);

    Task<PullChangesResult> PullChangesAsync(SyncCursor cursor, CancellationToken cancellationToken);

    Task<Document> RefreshDocumentAsync(string externalId, CancellationToken cancellationToken);

    Uri BuildOpenUrl(Document document);

    bool TryReadTrustedHttpDate(out DateTimeOffset trustedHttpDate);

    Task LogoutAsync(CancellationToken cancellationToken);
}

public interface IDocumentCardReader
{
    Task<DocumentCard> ReadDocumentCardAsync(string externalId, CancellationToken cancellationToken);
}

public enum AuthFieldKind
{
    Text,
    Password,
    Otp
}

public interface IEtrnProviderModule
{
    string GetId();
    ProviderManifest DescribeAuthUi();
    /// <summary>
    /// Each client is tied to the connection id given here.
    /// </summary>
    IEtrnProviderClient CreateClient(Guid connectionId);
}
