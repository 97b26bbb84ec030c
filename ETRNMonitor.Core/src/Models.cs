namespace ETRNMonitor.Core;

/// <summary>A normalized ЭТрН document known to the local agent.</summary>
public sealed class Document
{
    /// <summary>Source connection.</summary>
    public required Guid ConnectionId { get; init; }

    /// <summary>Provider implementation identifier.</summary>
    public required string ProviderId { get; init; }

    /// <summary>ДокОбор documentId.</summary>
    public required string ExternalId { get; init; }

    /// <summary>Document number, when known.</summary>
    public string? Number { get; set; }

    /// <summary>Document date, when known.</summary>
    public DateOnly? Date { get; set; }

    /// <summary>Document creation time, when provided by ДокОбор.</summary>
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>Document signing time, when known.</summary>
    public DateTimeOffset? SignedAt { get; set; }

    /// <summary>Document direction relative to the current account.</summary>
    public DocumentDirection Direction { get; set; }

    /// <summary>ДокОбор relationship group shared by this document and its stage-specific links.</summary>
    public string? RelatedGroupId { get; set; }

    /// <summary>Whether ДокОбор explicitly returned this document in `related`, including an empty result.</summary>
    public bool RelatedLinksAreAuthoritative { get; set; }

    /// <summary>Our party on the ЭТрН.</summary>
    public required Party OurParty { get; set; }

    /// <summary>Other party on the ЭТрН.</summary>
    public required Party Counterparty { get; set; }

    /// <summary>ДокОбор integer state, when known.</summary>
    public int? StateCode { get; set; }

    /// <summary>ДокОбор state name.</summary>
    public string? StateName { get; set; }

    /// <summary>Current business stage: driver, consolidation, loading, or fallback.</summary>
    public string? StageName { get; set; }

    /// <summary>ДокОбор shipping code (ЭСКД), when known.</summary>
    public string? ShippingCode { get; set; }

    /// <summary>Public-exchange order number that carriers reference, when known.</summary>
    public string? BasisOrderNumber { get; set; }

    /// <summary>Public-exchange order date, when known.</summary>
    public DateOnly? BasisOrderDate { get; set; }

    /// <summary>Loading date from the exchange waybill.</summary>
    public DateOnly? LoadingDate { get; set; }

    /// <summary>Transport route, when known.</summary>
    public string? Route { get; set; }

    /// <summary>Driver name, when known.</summary>
    public string? DriverName { get; set; }

    /// <summary>Branded carrier name, when provided by ДокОбор metadata.</summary>
    public string? CarrierName { get; set; }

    /// <summary>Open-in-browser URL from ДокОбор.</summary>
    public Uri? OpenUrl { get; set; }

    /// <summary>PDF URL returned by ДокОбор, when available.</summary>
    public Uri? PdfUrl { get; set; }

    /// <summary>QR payload or URL returned by ДокОбор, when present.</summary>
    public string? Qr { get; set; }

    /// <summary>Provider revision token, when supplied.</summary>
    public string? RevisionId { get; set; }

    /// <summary>True when there is no acknowledgement.</summary>
    public bool Unread { get; set; }

    /// <summary>True when ДокОбор marks the document as withdrawn/deleted.</summary>
    public bool IsWithdrawn { get; set; }

    /// <summary>Normalized cancellation outcome family, when the state prevents further action.</summary>
    public string? OutcomeKind { get; set; }

    /// <summary>Provider-provided business reason, when present.</summary>
    public string? OutcomeReason { get; set; }

    /// <summary>Provider-provided actor/party, when present.</summary>
    public string? OutcomeActor { get; set; }

    /// <summary>Outcome timestamp.</summary>
    public DateTimeOffset? OutcomeAt { get; set; }

    /// <summary>True when ДокОбор says the document was cancelled, deleted or withdrawn.</summary>
    public static bool IsCancellation(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Any one signal is enough: the withdrawn flag, state code 19 or 20, or a matching state
        // name. IsProblem and IsSigned both defer to this, so cancellation outranks them.
        return document.IsWithdrawn || document.StateCode is 19 or 20 ||
               IsCancellationName(document.StateName);
    }

    /// <summary>True for Russian ДокОбор cancellation/deletion state names.</summary>
    public static bool IsCancellationName(string? name)
    {
        // A null, empty or whitespace name never marks a cancellation, so the state code or
        // withdrawn flag must carry it.
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Matches word stems rather than whole names, so any inflected ending still matches. Both
        // spellings of the deletion stem are listed because ordinal comparison treats ё and е as
        // different letters.
        return name.Contains("аннулир", StringComparison.OrdinalIgnoreCase) || name.Contains("отозван", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("удалён", StringComparison.OrdinalIgnoreCase) || name.Contains("удален", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("отмен", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for ДокОбор error/problem states, which are not ordinary unread work.
    /// Cancellation/deletion remains the highest-priority family.
    /// </summary>
    public static bool IsProblem(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Cancellation is checked first, so a cancelled document is never also a problem, even
        // with a problem code or name.
        if (IsCancellation(document)) return false;
        return document.StateCode is 6 or 9 || IsProblemName(document.StateName);
    }

    /// <summary>True when the provider state means the ЭТрН is signed/formed.</summary>
    public static bool IsSigned(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A document counts as signed only when it is neither cancelled nor a problem. A state
        // name containing an error stem overrides signed codes 3, 4 and 7, and so do withdrawal or
        // cancellation.
        if (IsCancellation(document) || IsProblem(document)) return false;
        return document.StateCode is 3 or 4 or 7;
    }

    /// <summary>True for Russian ДокОбор error/problem state names.</summary>
    public static bool IsProblemName(string? name)
    {
        // A missing name never marks a problem, so only codes 6 and 9 can.
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Stem matching, as in IsCancellationName, so inflected forms of the error and problem
        // words match.
        return name.Contains("ошиб", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("проблем", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Provider-side document kind (for example waybill, forwarder assignment).</summary>
    public string DocumentKind { get; set; } = Core.DocumentKinds.ConsignmentNote;

    /// <summary>Last agent synchronization.</summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>When the user marked the document as seen, if signed.</summary>
    public DateTimeOffset? SeenAt { get; set; }

    /// <summary>Who marked the document as seen (user name among local accounts).</summary>
    public string? SeenBy { get; set; }

    /// <summary>Related document identifiers used to group an ETRN.</summary>
    public IReadOnlyList<string> RelatedIds { get; set; } = Array.Empty<string>();

    /// <summary>Signer name from the complete ДокОбор detail document.</summary>
    public string? SignerName { get; set; }

    /// <summary>Signer INN from the complete ДокОбор detail document.</summary>
    public string? SignerInn { get; set; }

    /// <summary>Signer organization from the complete ДокОбор detail document.</summary>
    public string? SignerOrganization { get; set; }

    /// <summary>Signer role from the complete ДокОбор detail document.</summary>
    public string? SignerRole { get; set; }

    /// <summary>Stage participant actors (department) from linked documents.</summary>
    public IReadOnlyList<StageActor> Counterparties { get; set; } = Array.Empty<StageActor>();
}

/// <summary>Full document card: stage participants and linked waybill titles.</summary>
public sealed class DocumentCard
{
    /// <summary>The document itself.</summary>
    public required Document Document { get; init; }

    /// <summary>Waybill titles (transport documents with cargo).</summary>
    public IReadOnlyList<Title> Titles { get; init; } = Array.Empty<Title>();
}

/// <summary>Provider-side document kinds ({kind} path segment for ДокОбор API).</summary>
public static class DocumentKinds
{
    /// <summary>Consignment ticket waybill.</summary>
    public const string ConsignmentNote = "consignment_note";

    /// <summary>Forwarder assignment order.</summary>
    public const string ForwarderAssignment = "forwarder_assignment";

    /// <summary>Transport order.</summary>
    public const string TransportOrder = "transport_order";

    /// <summary>Forwarder receipt certificate.</summary>
    public const string ForwarderReceipt = "forwarder_receipt";

    /// <summary>Warehouse receipt certificate.</summary>
    public const string WarehouseReceipt = "warehouse_receipt";

    /// <summary>True for forwarder-document kinds whose counterparties are warehouse departments.</summary>
    public static bool IsForwarderDocument(string kind) =>
        kind is ForwarderAssignment or ForwarderReceipt or WarehouseReceipt;

    /// <summary>
    /// True when this document kind may raise a toast/sound notification for the given license profile.
    /// For carrier-role licenses only transport documents notify; other kinds stay silent.
    /// </summary>
    public static bool AllowsToast(string? licenseProfile, string? documentKind) =>
        !Licensing.LicenseProfiles.IsCarrier(licenseProfile) ||
        documentKind is TransportOrder or ConsignmentNote;
}

/// <summary>Local ЭТрН state event from the provider's API, when the provider implements the events endpoint.</summary>
public sealed class EtrnEvent
{
    /// <summary>Provider identity (separates events from multiple connections).</summary>
    public required Guid ConnectionId { get; init; }

    /// <summary>Deterministic event ID derived by the provider.</summary>
    public required string EventId { get; init; }

    /// <summary>Provider implementation identifier.</summary>
    public required string ProviderId { get; init; }

    /// <summary>Event document identifier.</summary>
    public required string ExternalId { get; init; }

    /// <summary>Event name.</summary>
    public required string Name { get; set; }

    /// <summary>When the event happened in the provider's system.</summary>
    public DateTimeOffset OccurredAt { get; set; }

    /// <summary>Event comment, when present.</summary>
    public string? Comment { get; set; }

    /// <summary>For IncomingET events, the outer KND, when present.</summary>
    public string? IncomingKnd { get; set; }

    /// <summary>Whether we already showed the toast to the user (must be shown once).</summary>
    public bool ToastShown { get; set; }
}

/// <summary>Helpers for optional HTTPS URLs from providers.</summary>
public static class HttpsUri
{
    /// <summary>True if the URI is absolute https.</summary>
    public static bool IsHttps(Uri uri) =>
        uri is not null && uri.IsAbsoluteUri &&
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    /// <summary>Validates that the URI is absolute https and returns it.</summary>
    public static Uri RequireHttps(Uri uri, string paramName)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // A relative URI fails IsHttps and throws here as well.
        if (!IsHttps(uri)) throw new ArgumentException("Only https:// URLs are allowed.", paramName);
        return uri;
    }

    /// <summary>True for an absolute loopback HTTP URL, used only for local agent development.</summary>
    public static bool IsLoopbackHttp(Uri uri) =>
        uri is not null && uri.IsAbsoluteUri &&
        string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
        uri.IsLoopback;

    /// <summary>Validates local-agent control endpoints: HTTPS in production, loopback HTTP in development.</summary>
    public static Uri RequireAgentApiBase(Uri uri, string paramName)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Plain http is accepted only for a loopback host. Any other http host or scheme is
        // rejected.
        if (!IsHttps(uri) && !IsLoopbackHttp(uri))
        {
            throw new ArgumentException("Only https:// or http:// loopback URLs are allowed.", paramName);
        }

        return uri;
    }

    /// <summary>Parses optional provider https URL.</summary>
    public static Uri? ParseOptional(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only absolute https values pass. A malformed, relative or non-https value throws rather
        // than returning null; only blank input yields null.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !IsHttps(uri))
        {
            throw new ArgumentException("Optional document URLs must be absolute https://.", nameof(value));
        }
        return uri;
    }

    /// <summary>Removes a query parameter from a validated URI. Used for secret-bearing pagination cursors.</summary>
    public static Uri WithoutQueryParameter(Uri url, string name)
    {
        ArgumentNullException.ThrowIfNull(url);
        // The name must be non-blank, since a blank name could only match parts with an empty
        // name.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Check IsAbsoluteUri first: Uri.Query throws on a relative URI. A relative URI or one
        // without a query comes back as the same instance.
        if (!url.IsAbsoluteUri || string.IsNullOrEmpty(url.Query)) return url;
        // Each part's name is unescaped and compared case-insensitively, and every matching
        // occurrence is dropped. A part without '=' counts as a bare name. For example,
        // "?a=1&Cursor=x&b" with name "cursor" keeps "a=1" and "b".
        var retained = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !string.Equals(
                Uri.UnescapeDataString(part.Split('=', 2, StringSplitOptions.None)[0]), name, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // When nothing matched, the original instance is returned rather than one rebuilt through
        // UriBuilder.
        if (retained.Length == url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Length) return url;
        // If every parameter was removed, the joined string is empty and the result has no query.
        return new UriBuilder(url) { Query = string.Join("&", retained) }.Uri;
    }
}
