/*
 * Builds the documents, titles and events that the register tests feed to the shipment-path code,
 * all on one connection and timed from one fixed base instant. Chain returns a single journey: an
 * assignment, an order linked to it through RelatedIds, a waybill pointing at the order through
 * RelatedGroupId, and a receipt linked to the assignment. Titles returns three titles on that
 * waybill, the last one unsigned. Tests copy these arrays and change one member by index to build
 * each case.
 */
using ETRNMonitor.Core;

namespace ETRNMonitor.Tests;

/// <summary>Documents and titles shaped as a provider delivers them, for the register tests.</summary>
internal static class Journeys
{
    public static readonly Guid Connection = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public static readonly DateTimeOffset T0 = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
    public static readonly Party Us = new() { Inn = "7700000001", Name = "ООО Экспедитор" };
    public static readonly Party Client = new() { Inn = "7700000002", Name = "ООО Клиент" };
    public static readonly Party Carrier = new() { Inn = "7700000003", Name = "ООО Перевозчик" };

    /// <summary>
    /// Counterparty is the client party for the two forwarder kinds and the carrier party for every
    /// other kind. UpdatedAt is always one minute after CreatedAt. The state code is 4 unless the
    /// caller passes another value.
    /// </summary>
    public static Document Doc(string id, string kind, string? number, int? code = 4, string? group = null, string[]? related = null, int minute = 0) => new()
    {
        ConnectionId = Connection,
        ProviderId = "edo",
        ExternalId = id,
        DocumentKind = kind,
        Number = number,
        OurParty = Us,
        Counterparty = kind is DocumentKinds.ForwarderAssignment or DocumentKinds.ForwarderReceipt ? Client : Carrier,
        StateCode = code,
        RelatedGroupId = group,
        RelatedIds = related ?? [],
        CreatedAt = T0.AddMinutes(minute),
        UpdatedAt = T0.AddMinutes(minute + 1),
    };

    /// <summary>
    /// A null signer makes the title unsigned; the register then shows that stage's cell with the
    /// draft tone.
    /// </summary>
    public static Title Title(string id, string knd, int hour, string? signer = "Иванов") => new()
    {
        ConnectionId = Connection,
        ProviderId = "edo",
        ExternalId = id,
        Knd = knd,
        AppearedAt = T0.AddHours(hour),
        SignerName = signer,
        Status = TitleStatus.Present,
    };

    /// <summary>
    /// IncomingKnd is optional. The change-description tests pass it to get a stage-specific title
    /// and leave it out to get the plain status-change title.
    /// </summary>
    public static EtrnEvent Event(string id, string externalId, string name, int hour, string? knd = null) => new()
    {
        ConnectionId = Connection,
        EventId = id,
        ProviderId = "edo",
        ExternalId = externalId,
        Name = name,
        IncomingKnd = knd,
        OccurredAt = T0.AddHours(hour),
    };

    /// <summary>Assignment П-1, order 101 on it, e-waybill 5 on the order and receipt Р-1 on the assignment.</summary>
    public static Document[] Chain()
    {
        // The creation minutes of 0, 10, 20 and 30 fix the order in which the four documents were
        // created. The order's code of 7 and the waybill's code of 3 differ from the default of 4.
        var order = Doc("O1", DocumentKinds.TransportOrder, "101", code: 7, related: ["A1"], minute: 10);
        // Carrier, driver and route fill the register's carrier, driver and route cells. The
        // route's dash becomes a line break in the route cell's note.
        order.CarrierName = "ООО Перевозчик";
        order.DriverName = "Петров П.П.";
        order.Route = "Москва — Тверь";
        // The tests rely on this index order: 0 is the assignment, 1 the order, 2 the waybill and
        // 3 the receipt.
        return
        [
            Doc("A1", DocumentKinds.ForwarderAssignment, "П-1", minute: 0),
            order,
            Doc("E1", DocumentKinds.ConsignmentNote, "5", code: 3, group: "O1", minute: 20),
            Doc("R1", DocumentKinds.ForwarderReceipt, "Р-1", related: ["A1"], minute: 30),
        ];
    }

    /// <summary>Loaded and taken by the driver; the consignee's title came unsigned.</summary>
    public static Title[] Titles() =>
    [
        Title("E1", "1110339", 1),
        Title("E1", "1110340", 2),
        Title("E1", "1110341", 3, signer: null),
    ];
}
