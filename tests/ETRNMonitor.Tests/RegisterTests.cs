/*
 * Checks ShipmentPath and TitlePipeline, which turn documents, titles and events into register
 * rows, route trees, change notices and title stages. Most tests start from the Journeys chain,
 * change one member's state code, flag or link by index, and assert the cells, tones, badges and
 * tree lines of the resulting row. Others cover grouping documents into chains, pairing receipts
 * with orders, matching a basis order, unread marking and the carrier-only view of a route.
 */
using ETRNMonitor.Core;
using ETRNMonitor.Core.OnPrem;
using static ETRNMonitor.Tests.Journeys;

namespace ETRNMonitor.Tests;

public class RegisterTests
{
    /// <summary>
    /// Joins the thirteen register cells into one string of text:tone pairs, with line breaks
    /// turned into slashes, so one assertion covers a whole row. The null-forgiving marks expect
    /// every cell to be present for a full chain.
    /// </summary>
    private static string Cells(DocumentListItemDto row) => string.Join(" | ",
        new[] { row.AssignmentDateCell!, row.CustomerCell!, row.Assignment, row.Receipt!, row.TransportOrder!, row.RouteCell!, row.CarrierCell!, row.DriverCell!, row.Consignment, row.Sent, row.DriverAccepted, row.ConsigneeAccepted, row.CargoIssued }
            .Select(cell => cell.Text.Replace("\n", "/") + ":" + cell.Tone));

    /// <summary>
    /// Rebuilds each displayed tree line by putting the stage's TreePrefix in front of its line.
    /// </summary>
    private static string[] Route(DocumentListItemDto row) => row.PathStages.Select(stage => stage.TreePrefix + stage.Line).ToArray();

    [Fact]
    public void WholeChainBecomesOneRegisterRow()
    {
        var events = new[] { Event("ev1", "E1", EventNames.TitleReceived, 2, "1110340") };
        // All four documents fold into one row: JourneyId is the order O1 and ExternalId is the
        // waybill E1.
        var row = Assert.Single(ShipmentPath.ToListItems(Chain(), Titles(), events));

        Assert.Equal(("O1", "E1", "Заказ 101 · ЭТрН 5"), (row.JourneyId, row.ExternalId, row.Number));
        Assert.Equal("Заказ 101 · ЭТрН 5 · ООО Перевозчик · Приёмка груза", row.Caption);
        // Titles lists the KND codes of all three waybill titles, comma separated.
        Assert.Equal(("📦️", "1110339, 1110340, 1110341"), (row.LastStageIcon, row.Titles));
        Assert.Equal(("В работе", "wait", "progress"), (row.JourneyBadge, row.JourneyBadgeTone, row.RowTone));
        Assert.Equal((false, false, false, false, false), (row.Unread, row.IsComplete, row.IsWithdrawn, row.HasCancelled, row.HasError));
        // The third title has no signer, so its cell is a draft while the two before it are
        // signed. The last cell is empty and has no tone because no title of that KND exists yet.
        Assert.Equal(
            "01.03.26 12:00:signed | ООО Клиент:signed | П-1:signed | Р-1:signed | 101:signed | Москва/Тверь:signed | ООО Перевозчик:signed | Петров П.П.:signed"
            + " | 5:signed | 01.03.26 13:00:signed | 01.03.26 14:00:signed | 01.03.26 15:00:draft | :",
            Cells(row));
        Assert.Equal("Москва\nТверь", row.RouteCell!.Note);
        // The order sits under the assignment, and the receipt and the waybill sit under the
        // order, even though the receipt links to the assignment. The titles are leaves under the
        // waybill, and the latest title carries the current marker.
        Assert.Equal(
        [
            "📋️  Поручение П-1",
            "   └ 🚛️  Заказ на перевозку № 101",
            "      ├ 📝️  Экспедиторская расписка Р-1",
            "      └ 📄️  ЭТрН № 5",
            "         ├ ⬆️  Погрузка · Present",
            "         ├ 🚚️  Получение груза · Present",
            "         └ 📦️  Приёмка груза · Present  ← сейчас",
        ], Route(row));
        // Index 5 is the second title; its signer caption adds the signer's role in brackets.
        Assert.Equal("Подписал: Иванов (Перевозчик)", row.PathStages[5].SignerCaption);
        Assert.Equal("Для: Перевозчик: ООО Перевозчик", row.PathStages[4].PartiesCaption);
        Assert.Equal("Перевозчик: ООО Перевозчик; Водитель: Петров П.П.", row.PathStages[1].PartiesCaption);
        Assert.Equal("Поручение П-1 → Заказ 101 → Расписка Р-1 → ЭТрН 5", row.PathLabel);
        Assert.Equal("Поручение П-1 · Заказ 101", row.PopupTitle);
    }

    [Fact]
    public void IssuedCargoCompletesTheRow()
    {
        // Replacing the unsigned third title with a signed one and adding a signed title of the
        // next KND completes the journey.
        var titles = Titles().Where(title => title.Knd != "1110341")
            .Append(Title("E1", "1110341", 3)).Append(Title("E1", "1110342", 4)).ToArray();
        var row = Assert.Single(ShipmentPath.ToListItems(Chain(), titles));
        Assert.True(row.IsComplete);
        Assert.Equal(("Завершено", "done", "✔️"), (row.JourneyBadge, row.RowTone, row.LastStageIcon));
        Assert.Equal(("01.03.26 16:00", "signed"), (row.CargoIssued.Text, row.CargoIssued.Tone));

        // An unsigned issue title neither fills the column nor shows in the route.
        var draft = Titles().Append(Title("E1", "1110342", 4, signer: null)).ToArray();
        var open = Assert.Single(ShipmentPath.ToListItems(Chain(), draft));
        Assert.False(open.IsComplete);
        Assert.True(open.CargoIssued.IsMissing);
        // The unsigned title is left out of the path stages altogether instead of being shown as a
        // draft.
        Assert.DoesNotContain(open.PathStages, stage => stage.Knd == "1110342");
    }

    [Fact]
    public void CellTonesPutCancellationOverProblemOverSigned()
    {
        var chain = Chain();
        // The assignment gets code 6 with a reason, and the receipt gets an error state name with
        // its usual code. The order stays as it was, so all three tones can be compared.
        chain[0].StateCode = 6;
        chain[0].StateName = "Аннулирован";
        chain[0].OutcomeReason = "Дубль";
        chain[3].StateName = "Ошибка подписи";
        chain[3].StateCode = 4;
        var row = Assert.Single(ShipmentPath.ToListItems(chain, Titles()));

        // The assignment's note is its outcome reason. The receipt differs from the signed chain
        // only in its state name, which becomes the note beside the error tone.
        Assert.Equal(("withdrawn", "Дубль"), (row.Assignment.Tone, row.Assignment.Note));
        Assert.Equal(("error", "Ошибка подписи"), (row.Receipt!.Tone, row.Receipt.Note));
        Assert.Equal("signed", row.TransportOrder!.Tone);
        Assert.True(row.HasCancelled && row.HasError);
        // With both a cancellation and an error present, the row tone and the badge show the
        // cancellation.
        Assert.Equal(("cancelled", "Отменён"), (row.RowTone, row.JourneyBadge));
        var assignment = row.PathStages[0];
        Assert.Equal(("cancelled", "Дубль"), (assignment.ProblemKind, assignment.ProblemReason));

        // A cancelled e-waybill takes the stage columns out of work: drafts are cleared, signatures stay.
        chain = Chain();
        // State code 20 on the waybill: the signed sent title keeps its time but turns withdrawn,
        // while the unsigned consignee title loses its text.
        chain[2].StateCode = 20;
        row = Assert.Single(ShipmentPath.ToListItems(chain, Titles()));
        Assert.Equal(("01.03.26 13:00", "withdrawn"), (row.Sent.Text, row.Sent.Tone));
        Assert.Equal((string.Empty, "withdrawn"), (row.ConsigneeAccepted.Text, row.ConsigneeAccepted.Tone));
        // Every title stage, meaning every stage with a KND, takes the withdrawn tone.
        Assert.All(row.PathStages.Where(stage => stage.Knd is not null), stage => Assert.Equal("withdrawn", stage.Tone));
    }

    [Fact]
    public void WithdrawnOnlyChainTakesTheWaybillId()
    {
        var chain = Chain();
        // With the only waybill withdrawn and no titles, the journey id moves from the order to
        // the waybill, and the number keeps only the order part.
        chain[2].IsWithdrawn = true;
        var row = Assert.Single(ShipmentPath.ToListItems(chain, []));

        Assert.Equal(("E1", "E1", "Заказ 101"), (row.JourneyId, row.ExternalId, row.Number));
        Assert.Equal(("Отозван", "✖️"), (row.LastStatus, row.LastStageIcon));
        Assert.True(row.IsWithdrawn);
        Assert.Equal(("Отменён", "cancelled"), (row.JourneyBadge, row.RowTone));
        // The route ends with a withdrawn stage at the waybill's depth, marked as current.
        Assert.Equal("         └ ✖️  Отозван  ← сейчас", Route(row)[^1]);
        // ChainId on the bare document list gives the same waybill id.
        Assert.Equal("E1", ShipmentPath.ChainId(chain));
    }

    [Fact]
    public void CancelledWaybillsSplitOffOnlyBesideOthers()
    {
        var chain = Chain();
        // Both extra waybills point at the same order O1 as E1 and are withdrawn.
        var second = Doc("E2", DocumentKinds.ConsignmentNote, "6", code: 3, group: "O1", minute: 40);
        second.IsWithdrawn = true;
        var third = Doc("E3", DocumentKinds.ConsignmentNote, "7", code: 3, group: "O1", minute: 50);
        third.IsWithdrawn = true;

        // A live waybill keeps the order's row; the withdrawn one gets its own.
        var rows = ShipmentPath.ToListItems([.. chain, second], Titles());
        // The row keyed E2 holds the withdrawn waybill alone, and the O1 row keeps the number of
        // the live waybill E1.
        Assert.Equal(["E2", "O1"], rows.Select(row => row.JourneyId).Order());
        Assert.Equal("Заказ 101 · ЭТрН 5", rows.Single(row => row.JourneyId == "O1").Number);

        // Without a live one, two withdrawn waybills split and no bare order row remains.
        rows = ShipmentPath.ToListItems([chain[0], chain[1], chain[3], second, third], []);
        // The live E1, chain[2], is left out here, so each withdrawn waybill gets its own row.
        Assert.Equal(["E2", "E3"], rows.Select(row => row.JourneyId).Order());

        // A single withdrawn waybill stays in the order's chain.
        Assert.Single(ShipmentPath.ToListItems([chain[0], chain[1], chain[3], second], []));
    }

    /// <summary>
    /// One assignment carries two orders and two receipts. The order numbers run against their
    /// dates, and the receipts' dates are the reverse of their creation order, so pairing has to
    /// follow dates. Every document is marked seen one hour after the base instant.
    /// </summary>
    private static Document[] TwoOrdersOnOneAssignment()
    {
        var orderOne = Doc("O1", DocumentKinds.TransportOrder, "10", code: 7, related: ["A"], minute: 5);
        orderOne.Date = new DateOnly(2026, 3, 1);
        var orderTwo = Doc("O2", DocumentKinds.TransportOrder, "9", code: 7, related: ["A"], minute: 6);
        orderTwo.Date = new DateOnly(2026, 3, 2);
        var lateReceipt = Doc("R1", DocumentKinds.ForwarderReceipt, "1", related: ["A"], minute: 7);
        lateReceipt.Date = new DateOnly(2026, 3, 2);
        var earlyReceipt = Doc("R2", DocumentKinds.WarehouseReceipt, "2", related: ["A"], minute: 8);
        earlyReceipt.Date = new DateOnly(2026, 3, 1);
        // Later tests index into this array: 0 is the assignment, 1 and 2 the orders, 3 and 4 the
        // receipts, and 5 and 6 the waybills on O1 and O2.
        Document[] all =
        [
            Doc("A", DocumentKinds.ForwarderAssignment, "П-9"),
            orderOne, orderTwo, lateReceipt, earlyReceipt,
            Doc("E1", DocumentKinds.ConsignmentNote, "5", code: 3, group: "O1", minute: 9),
            Doc("E2", DocumentKinds.ConsignmentNote, "6", code: 3, group: "O2", minute: 10),
        ];
        foreach (var document in all)
            document.SeenAt = T0.AddHours(1);
        return all;
    }

    [Fact]
    public void ReceiptsPairWithOrdersByDate()
    {
        var rows = ShipmentPath.ToListItems(TwoOrdersOnOneAssignment(), []);
        // O1 shares its date with R2 and O2 with R1, so receipt number 2 goes to O1 even though R1
        // was created first.
        Assert.Equal("2", rows.Single(row => row.JourneyId == "O1").Receipt!.Text);
        Assert.Equal("1", rows.Single(row => row.JourneyId == "O2").Receipt!.Text);
        // The one shared assignment appears on both rows.
        Assert.All(rows, row => Assert.Equal("П-9", row.Assignment.Text));

        // A receipt with no link at all joins the order that has no assignment either.
        var lone = Assert.Single(ShipmentPath.ToListItems([Doc("O9", DocumentKinds.TransportOrder, "99", code: 7), Doc("R9", DocumentKinds.ForwarderReceipt, "9")], []));
        // Neither document has RelatedIds, yet the receipt still lands on the order's row.
        Assert.Equal(("O9", "9"), (lone.JourneyId, lone.Receipt!.Text));
    }

    [Fact]
    public void UnreadFollowsSeenTimesAndSkipsSharedAssignments()
    {
        var all = TwoOrdersOnOneAssignment();
        // Event a is on the shared assignment at hour 2 and event b is on waybill E2 of chain O2
        // at hour 3; both come after the hour-1 SeenAt.
        var events = new[] { Event("a", "A", EventNames.StatusChanged, 2), Event("b", "E2", EventNames.StatusChanged, 3) };
        bool Unread(IReadOnlyList<DocumentListItemDto> rows, string journey) => rows.Single(row => row.JourneyId == journey).Unread;

        // The shared assignment's event wakes no chain; the waybill's event is newer than every SeenAt.
        var rows = ShipmentPath.ToListItems(all, [], events);
        Assert.False(Unread(rows, "O1"));
        Assert.True(Unread(rows, "O2"));

        // An explicit seen time for the chain wins over the documents' own.
        var seen = new Dictionary<(Guid, string), DateTimeOffset> { [(Connection, "O2")] = T0.AddHours(4) };
        // The seen time of hour 4 is after event b at hour 3, so O2 reads as seen.
        Assert.False(Unread(ShipmentPath.ToListItems(all, [], events, seen), "O2"));

        // Without a seen time on every member, the stored flags decide.
        all[6].SeenAt = null;
        // With E2's SeenAt cleared, its Unread flag decides. False leaves the row read despite the
        // event, and setting it to true makes the row unread.
        Assert.False(Unread(ShipmentPath.ToListItems(all, [], events), "O2"));
        all[6].Unread = true;
        Assert.True(Unread(ShipmentPath.ToListItems(all, [], events), "O2"));
    }

    [Fact]
    public void JourneyLookups()
    {
        var all = TwoOrdersOnOneAssignment();
        var (assignment, receipt, waybill) = (all[0], all[3], all[6]);
        var lone = Doc("X", DocumentKinds.ConsignmentNote, "77", code: 3);

        // The receipt R1 maps to the O2 row it was paired with by date, and an unknown id gives
        // null.
        Assert.Equal("O2", ShipmentPath.FindJourney(all, [], Connection, "R1")!.JourneyId);
        Assert.Null(ShipmentPath.FindJourney(all, [], Connection, "missing"));
        // The chain lists its assignment, order, waybill and receipt; the same id on another
        // connection gives null.
        Assert.Equal(["A", "O2", "E2", "R1"], ShipmentPath.FindChain(all, Connection, "O2")!.Select(item => item.ExternalId));
        Assert.Null(ShipmentPath.FindChain(all, Guid.NewGuid(), "O2"));
        // The shared assignment belongs to both order chains.
        Assert.Equal(["O1", "O2"], ShipmentPath.ChainIdsContaining(all, assignment));
        Assert.Equal(["A", "O2", "E2", "R1"], ShipmentPath.CoJourneyDocuments(all, receipt).Select(item => item.ExternalId));
        // A waybill with no links forms a chain of its own.
        Assert.Same(lone, Assert.Single(ShipmentPath.CoJourneyDocuments(all, lone)));

        // JourneyIds is keyed by provider id and external id.
        Assert.Equal("O2", ShipmentPath.JourneyIds(all)[("edo", "E2")]);
        Assert.Equal("O2", ShipmentPath.JourneyIdOf(waybill, all));
        // Called without the document list, the lookup still gives O2 for the waybill.
        Assert.Equal("O2", ShipmentPath.JourneyIdOf(waybill));
        Assert.Equal("X", ShipmentPath.JourneyIdOf(lone, all));

        var membership = ShipmentPath.ChainMembership(all);
        // ChainMembership counts chains per connection and external id. The assignment counts two,
        // so it is not exclusive, while a waybill in one chain and a document in none are
        // exclusive.
        Assert.Equal(2, membership[(Connection, "A")]);
        Assert.False(ShipmentPath.IsExclusiveToChain(assignment, membership));
        Assert.True(ShipmentPath.IsExclusiveToChain(waybill, membership));
        Assert.True(ShipmentPath.IsExclusiveToChain(lone, membership));
        // A waybill-and-order pair listed waybill first gives O1, and an assignment-and-receipt
        // pair gives A.
        Assert.Equal("O1", ShipmentPath.ChainId([all[5], all[1]]));
        Assert.Equal("A", ShipmentPath.ChainId([assignment, receipt]));
    }

    [Fact]
    public void BasisOrderIsFoundByNumberDateAndParty()
    {
        var waybill = Doc("E", DocumentKinds.ConsignmentNote, "5", code: 3);
        // Setting cancelled gives the order code 19, and our swaps in another party for the
        // order's own side.
        Document Order(string id, string number, DateOnly? date, int minute = 0, bool cancelled = false, Party? our = null)
        {
            var order = Doc(id, DocumentKinds.TransportOrder, number, code: cancelled ? 19 : 7, minute: minute);
            order.Date = date;
            if (our is not null) order.OurParty = our;
            return order;
        }
        var march = new DateOnly(2026, 3, 1);
        var april = new DateOnly(2026, 4, 1);

        // Spaces around the number are ignored. An all-blank number matches nothing, and an order
        // whose own party is different is not taken.
        Assert.Equal("O1", ShipmentPath.FindBasisOrder(waybill, " 101 ", null, [Order("O1", "101", march), Order("O2", "102", march)])!.ExternalId);
        Assert.Null(ShipmentPath.FindBasisOrder(waybill, " ", null, [Order("O1", "", march)]));
        Assert.Null(ShipmentPath.FindBasisOrder(waybill, "101", null, [Order("O1", "101", march, our: Client)]));
        // When a date is given, only an order of that date matches, and none matching gives null;
        // an undated order still matches any date.
        Assert.Equal("O2", ShipmentPath.FindBasisOrder(waybill, "101", april, [Order("O1", "101", march), Order("O2", "101", april)])!.ExternalId);
        Assert.Null(ShipmentPath.FindBasisOrder(waybill, "101", new DateOnly(2026, 5, 1), [Order("O1", "101", march), Order("O2", "101", april)]));
        Assert.Equal("O1", ShipmentPath.FindBasisOrder(waybill, "101", new DateOnly(2026, 5, 1), [Order("O1", "101", null)])!.ExternalId);
        Assert.Null(ShipmentPath.FindBasisOrder(waybill, "101", april, [Order("O1", "101", march)]));
        // Between two orders with the same number and date, the result is O1 and not the later O2
        // with code 19.
        Assert.Equal("O1", ShipmentPath.FindBasisOrder(waybill, "101", null, [Order("O1", "101", march), Order("O2", "101", march, minute: 9, cancelled: true)])!.ExternalId);
    }

    [Fact]
    public void ChangesAreDescribedWithTheirChain()
    {
        var chain = Chain();
        var waybill = chain[2];
        // The waybill's StageName shows up in the body of the received notice below.
        waybill.StageName = "Погрузка";
        var stage = Event("ev1", "E1", EventNames.TitleReceived, 2, "1110340");

        // With the chain and titles passed in, the title names the stage from the event's incoming
        // KND, and the body has one line per chain document giving its state.
        var change = ShipmentPath.DescribeChange(stage, waybill, chain, Titles());
        Assert.Equal(("Появился этап: Получение груза", "Получение груза"), (change.Title, change.StageCaption));
        Assert.Equal("Поручение П-1: подписано\nРасписка Р-1: подписана\nЗаявка 101: подписана\nЭТрН 5: водитель принял", change.Body);

        var received = ShipmentPath.DescribeChange(Event("ev2", "E1", EventNames.Received, 1), waybill);
        Assert.Equal(("Поступила ЭТрН", "5 · Погрузка · ООО Перевозчик"), (received.Title, received.Body));
        // With no document known, the body falls back to the event's external id.
        Assert.Equal("Ошибка по документу", ShipmentPath.DescribeChange(Event("ev3", "E9", EventNames.Error, 1), null).Title);
        Assert.Equal("E9", ShipmentPath.DescribeChange(Event("ev3", "E9", EventNames.Error, 1), null).Body);
        // A status change carrying an incoming KND is titled after that stage; without one it gets
        // the generic title.
        Assert.Equal("Выдача груза", ShipmentPath.DescribeChange(Event("ev4", "E1", EventNames.StatusChanged, 1, "1110342"), waybill).Title);
        Assert.Equal("Сменился статус", ShipmentPath.DescribeChange(Event("ev5", "E1", EventNames.StatusChanged, 1), waybill).Title);

        // Withdrawing the assignment and giving the waybill code 6 change only those two lines of
        // the body.
        chain[0].IsWithdrawn = true;
        chain[2].StateCode = 6;
        Assert.Equal("Поручение П-1: отменено\nРасписка Р-1: подписана\nЗаявка 101: подписана\nЭТрН 5: ошибка",
            ShipmentPath.DescribeChange(stage, waybill, chain, Titles()).Body);
    }

    [Fact]
    public void CarrierChainDropsForwarderDocuments()
    {
        var row = Assert.Single(ShipmentPath.ToListItems(Chain(), Titles()));
        // The carrier view keeps the order, the waybill and the titles, drops the assignment and
        // the receipt, and renumbers depths so the order is at zero.
        var chain = ShipmentPath.CarrierChain(row.PathStages);

        Assert.Equal(["order", "etrn:E1", "title:E1:1110339", "title:E1:1110340", "title:E1:1110341"], chain.Select(stage => stage.Key));
        Assert.Equal([0, 1, 2, 2, 2], chain.Select(stage => stage.Depth));
        Assert.Equal([true, true, false, false, false], chain.Select(stage => stage.HasChildren));
        // The first two titles are not last siblings and the third is; the order and the waybill
        // are each the last child under their parents.
        Assert.Equal([true, true, false, false, true], chain.Select(stage => stage.IsLastSibling));
        // The first title carries one guide entry, false, which matches the blank gap in its
        // prefix.
        Assert.Equal([false], chain[2].Guides);
        Assert.Equal(["", "   └ ", "      ├ ", "      ├ ", "      └ "], chain.Select(stage => stage.TreePrefix));
        Assert.True(chain[^1].IsCurrent);
        Assert.False(chain[0].IsNested);
        // The row's own stages are left unchanged: the order still has depth 1 there.
        Assert.Equal(1, row.PathStages[1].Depth);

        // Events under a dropped document go with it.
        var stages = new[]
        {
            new PathStageDto { Key = "a", IsDocument = true, DocumentKind = DocumentKinds.ForwarderAssignment },
            new PathStageDto { Key = "a-event", Depth = 1 },
            new PathStageDto { Key = "o", Depth = 1, IsDocument = true, DocumentKind = DocumentKinds.TransportOrder },
            new PathStageDto { Key = "o-event", Depth = 2 },
        };
        // The event under the assignment goes with it even though it is not a document, leaving
        // the order and its event.
        Assert.Equal(["o", "o-event"], ShipmentPath.CarrierChain(stages).Select(stage => stage.Key));
    }

    [Fact]
    public void TitlePipelineHasEightStagesAndOthers()
    {
        // Adds a second title of the first KND, two KNDs outside the eight stages and one blank
        // KND; the blank one appears nowhere in the result.
        var titles = Titles().Append(Title("E1", "1110339", 9, signer: "Второй")).Append(Title("E1", "1115555", 5)).Append(Title("E1", "1116666", 6)).Append(Title("E1", " ", 7)).ToArray();
        titles[1].Status = TitleStatus.Rejected;
        titles[1].StageName = "Принят водителем";
        titles[3].StageName = "Второй с тем же КНД";
        var stages = TitlePipeline.Build(titles);

        // The eight fixed stages plus one stage for other titles make nine, and only the first
        // four are required.
        Assert.Equal(9, stages.Count);
        // The first stage keeps the earlier title at hour 1 with no stage name; the later title of
        // the same KND does not replace it.
        Assert.Equal(new TitleStageSnapshot(1, "1110339", "Титул 1", true, true, "Present", null), stages[0]);
        // The rejected title's status and stage name pass straight into its stage.
        Assert.Equal(new TitleStageSnapshot(2, "1110340", "Титул 2", true, true, "Rejected", "Принят водителем"), stages[1]);
        // The fourth stage has no title, so its second flag is false and its status and name are
        // null.
        Assert.Equal(new TitleStageSnapshot(4, "1110342", "Титул 4", true, false, null, null), stages[3]);
        Assert.Equal(new TitleStageSnapshot(9, "1115555, 1116666", "Титул 9 (прочие)", false, true, "Present", null), stages[8]);
        Assert.Equal([true, true, true, true, false, false, false, false, false], stages.Select(stage => stage.Required));
        // With no titles at all, the stage for other titles still exists, with an empty KND list.
        Assert.Equal(string.Empty, TitlePipeline.Build([])[8].Knd);
    }
}
