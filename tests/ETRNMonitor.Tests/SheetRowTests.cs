/*
 * Checks the sheet-row behaviour of DocumentListItemDto. It covers how the row tone and journey
 * badge come from stage cells and flags, how the sheet filter, number search and date filters
 * decide whether a row is shown, and how rows are sorted. Cell builds bare stage cells, and
 * realistic rows come from ShipmentPath.ToListItems over the Chain and Titles fixtures. The last
 * two tests listen to PropertyChanged to check which names CopyFrom and the setters raise,
 * including derived names, and that unchanged values raise nothing.
 */
using System.ComponentModel;
using ETRNMonitor.Core;
using ETRNMonitor.Core.OnPrem;
using static ETRNMonitor.Tests.Journeys;

namespace ETRNMonitor.Tests;

public class SheetRowTests
{
    /// <summary>
    /// Text defaults to "x" because only the tone matters to the tone and badge tests; the search
    /// tests pass real text.
    /// </summary>
    private static SheetCellDto Cell(string tone, string text = "x") => new() { Text = text, Tone = tone };

    [Fact]
    public void RowToneAndBadgeFollowTheirPriority()
    {
        // The steps below build on one row, so they pin down priority. A draft stage gives the
        // progress tone with a wait badge, and signing the remaining stages gives done. An error
        // cell then outranks done, and a withdrawn transport order outranks the error.
        var row = new DocumentListItemDto { TransportOrder = Cell("signed"), Consignment = Cell("signed"), Sent = Cell("draft") };
        Assert.Equal(("progress", "В работе", "wait"), (row.RowTone, row.JourneyBadge, row.JourneyBadgeTone));

        row.Sent = Cell("signed");
        row.CargoIssued = Cell("signed");
        Assert.Equal(("done", "Завершено", "ok"), (row.RowTone, row.JourneyBadge, row.JourneyBadgeTone));

        row.DriverAccepted = Cell("error");
        Assert.Equal(("error", "Ошибка", "error"), (row.RowTone, row.JourneyBadge, row.JourneyBadgeTone));

        row.TransportOrder = Cell("withdrawn");
        Assert.Equal(("cancelled", "Отменён", "bad"), (row.RowTone, row.JourneyBadge, row.JourneyBadgeTone));

        // Without a header document a withdrawn waybill or a cancellation cancels the row.
        var headless = new DocumentListItemDto { Consignment = Cell("withdrawn") };
        Assert.True(headless.IsRowCancelled);
        headless.Consignment = Cell("signed");
        // With no header document, a signed waybill gives the done tone while the badge still
        // reads in progress, so tone and badge are derived separately. An empty row is plain with
        // an ok badge, and IsComplete alone yields the completed badge.
        Assert.Equal(("done", "В работе", "wait"), (headless.RowTone, headless.JourneyBadge, headless.JourneyBadgeTone));
        Assert.Equal(("plain", "В работе", "ok"), (new DocumentListItemDto().RowTone, new DocumentListItemDto().JourneyBadge, new DocumentListItemDto().JourneyBadgeTone));
        Assert.Equal("Завершено", new DocumentListItemDto { IsComplete = true }.JourneyBadge);
    }

    [Fact]
    public void SheetFilterRoutesCancelledErrorAndCompleteRows()
    {
        // The cases below imply that the four flags admit open, complete, cancelled and errored
        // rows, in that order. A withdrawn header makes the whole row cancelled, so only the third
        // flag lets it through.
        var cancelledHeader = new DocumentListItemDto { Assignment = Cell("withdrawn") };
        Assert.True(cancelledHeader.PassesSheetFilter(false, false, true, false));
        Assert.False(cancelledHeader.PassesSheetFilter(true, true, false, true));

        // HasCancelled together with IsComplete lets the row pass under either the cancelled flag
        // or the complete flag on its own.
        var partlyCancelled = new DocumentListItemDto { Assignment = Cell("signed"), HasCancelled = true, IsComplete = true };
        Assert.True(partlyCancelled.PassesSheetFilter(false, false, true, false));
        Assert.True(partlyCancelled.PassesSheetFilter(false, true, false, false));

        var errored = new DocumentListItemDto { Assignment = Cell("signed"), HasError = true };
        Assert.True(errored.PassesSheetFilter(false, false, false, true));
        // An errored row is kept out of the open and complete groups even when both flags are set.
        Assert.False(errored.PassesSheetFilter(true, true, false, false));

        var open = new DocumentListItemDto { Assignment = Cell("draft") };
        Assert.True(open.PassesSheetFilter(true, false, false, false));
        Assert.False(open.PassesSheetFilter(false, true, true, true));
    }

    [Fact]
    public void SheetSearchLooksAtCellTextThenChainNumbers()
    {
        // The query " п-1 " and the lowercase driver name both match, so the search trims and
        // ignores case. A blank query on the customer field matches, while "101" is found in
        // neither the ETRN field nor the carrier field.
        var row = Assert.Single(ShipmentPath.ToListItems(Chain(), Titles()));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchAssignment, " п-1 "));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchOrder, "10"));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchEtrn, "5"));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchReceipt, "р-1"));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchDriver, "петров"));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchCustomer, " "));
        Assert.False(row.MatchesSheetNumber(DocumentListItemDto.SearchEtrn, "101"));
        Assert.False(row.MatchesSheetNumber(DocumentListItemDto.SearchCarrier, "101"));

        // Numbers of other documents of the chain are found even when the cell shows another one.
        row.Consignment = Cell("signed", "9");
        // A related consignment note makes its number searchable case-insensitively. "5", which
        // matched before the cell text became "9", still matches.
        row.RelatedObjects = [new RelatedObjectDto { Kind = DocumentKinds.ConsignmentNote, Number = "ЭТ-77" }];
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchEtrn, "эт-77"));
        Assert.True(row.MatchesSheetNumber(DocumentListItemDto.SearchEtrn, "5"));
        // IsNameSearch sorts the fields into name fields such as carrier and number fields such as
        // order.
        Assert.True(DocumentListItemDto.IsNameSearch(DocumentListItemDto.SearchCarrier));
        Assert.False(DocumentListItemDto.IsNameSearch(DocumentListItemDto.SearchOrder));
    }

    [Fact]
    public void SheetSortsNewestFirstAndFiltersByDay()
    {
        DocumentListItemDto Row(string journey, string assignmentDate, string orderDate = "") =>
            new() { JourneyId = journey, AssignmentDate = assignmentDate, OrderDate = orderDate };
        var rows = new List<DocumentListItemDto>
        {
            Row("b", "05.03.24 14:30", "01.03.24"),
            Row("c", "garbage", "09.03.24 10:00"),
            Row("a", "05.03.24 14:30"),
            Row("d", "06.03.24"),
        };
        // By assignment date the newest day comes first ("d" on the 6th), and the unparseable
        // "garbage" sorts last. The rows tied on the same time ("a" and "b") come out in ascending
        // JourneyId order.
        DocumentListItemDto.SortSheet(rows);
        Assert.Equal(["d", "a", "b", "c"], rows.Select(row => row.JourneyId));
        // By order date "c" (9th) leads and "b" (1st) follows. "a" and "d" have no order date and
        // also come out in JourneyId order, not by their assignment dates.
        DocumentListItemDto.SortSheet(rows, byOrderDate: true);
        Assert.Equal(["c", "b", "a", "d"], rows.Select(row => row.JourneyId));
        // CompareSheet agrees with the order SortSheet produced: it is negative for the first row
        // against the second.
        Assert.True(DocumentListItemDto.CompareSheet(rows[0], rows[1], byOrderDate: true) < 0);

        var day = Row("x", "05.03.24 23:59", "garbage");
        var (fourth, fifth, sixth) = (new DateOnly(2024, 3, 4), new DateOnly(2024, 3, 5), new DateOnly(2024, 3, 6));
        // A 23:59 time on the 5th still falls within the range from the 5th to the 5th, so only
        // the day counts.
        Assert.True(day.PassesSheetDate(false, fifth, fifth));
        // The bounds sixth and fourth are given in reverse order and still admit the 5th.
        Assert.True(day.PassesSheetDate(false, sixth, fourth));
        Assert.False(day.PassesSheetDate(false, sixth, null));
        Assert.False(day.PassesAssignmentDate(null, fourth));
        // In order-date mode an unparseable order date fails any bound but passes when both bounds
        // are null.
        Assert.False(day.PassesSheetDate(true, fourth, null));
        Assert.True(day.PassesSheetDate(true, null, null));
    }

    [Fact]
    public void CopyFromUpdatesInPlaceAndKeepsIdentity()
    {
        // ExternalId, IsExpanded and ViewersLabel are identity and view state that CopyFrom must
        // keep, even though the source's values differ.
        var target = new DocumentListItemDto { ConnectionId = Connection, ExternalId = "E1", IsExpanded = true, ViewersLabel = "Анна" };
        var source = Assert.Single(ShipmentPath.ToListItems(Chain(), Titles()));
        source.ExternalId = "other";
        source.ViewersLabel = string.Empty;
        var changed = new List<string?>();
        target.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        target.CopyFrom(source);

        Assert.Equal(("E1", true, "Анна"), (target.ExternalId, target.IsExpanded, target.ViewersLabel));
        Assert.Equal((source.Number, source.JourneyId, source.JourneyBadge, source.Route), (target.Number, target.JourneyId, target.JourneyBadge, target.Route));
        // PathStages and Consignment are shared by reference, not cloned.
        Assert.Same(source.PathStages, target.PathStages);
        Assert.Same(source.Consignment, target.Consignment);
        Assert.Contains(nameof(DocumentListItemDto.RowTone), changed);
        Assert.Contains(nameof(DocumentListItemDto.RouteTip), changed);

        changed.Clear();
        // A second copy of the same data raises no events, so CopyFrom only raises for values that
        // actually changed.
        target.CopyFrom(source);
        Assert.Empty(changed);
    }

    [Fact]
    public void PropertyChangedAnnouncesDependentNames()
    {
        var row = new DocumentListItemDto();
        var changed = new List<string?>();
        row.PropertyChanged += (_, args) => changed.Add(args.PropertyName);
        // After clears the log, runs the change, and returns a copy so later calls do not alter
        // earlier results.
        List<string?> After(Action change) { changed.Clear(); change(); return [.. changed]; }

        // Each list names the changed property first and then its dependants, in that order.
        Assert.Equal(["Number", "Caption", "PopupTitle", "PathLabel"], After(() => row.Number = "5"));
        Assert.Equal(["PathStages", "PathLabel", "ProblemStages", "HasProblems"], After(() => row.PathStages = [new PathStageDto { ProblemKind = "error" }]));
        Assert.True(row.HasProblems);
        Assert.Equal(["RelatedObjects", "PathLabel", "PopupTitle", "CabinetLinkLabel"], After(() => row.RelatedObjects = [new RelatedObjectDto { Kind = "transport_order" }]));
        Assert.Equal("Открыть заказ в кабинете оператора", row.CabinetLinkLabel);
        Assert.Equal(["Route", "HasRoute", "RouteFrom", "RouteTo", "HasRouteTo", "RouteTip"], After(() => row.Route = "Москва — Тверь — Клин"));
        // The route splits at the first separator: the first part is RouteFrom, the rest is
        // RouteTo, and RouteTip joins them with a newline.
        Assert.Equal(("Москва", "Тверь — Клин", "Москва\nТверь — Клин"), (row.RouteFrom, row.RouteTo, row.RouteTip));
        Assert.Equal(["Customer", "HasCustomer", "CustomerLine"], After(() => row.Customer = "ООО Клиент"));
        Assert.Equal(["Unread", "UnreadLabel"], After(() => row.Unread = true));

        var sheet = After(() => row.HasError = true);
        // One flag change announces every tone and badge member, because each is derived from the
        // same state.
        Assert.Equal(["HasError", "RowTone", "IsRowDone", "IsRowProgress", "IsRowCancelled", "IsRowError", "IsRowPlain",
            "JourneyBadge", "JourneyBadgeTone", "JourneyBadgeIcon", "JourneyBadgeOk", "JourneyBadgeWait", "JourneyBadgeBad", "JourneyBadgeError"], sheet);
        // Repeating an identical value, whether a flag or the route, raises nothing.
        Assert.Empty(After(() => row.HasError = true));
        Assert.Empty(After(() => row.Route = "Москва — Тверь — Клин"));
    }
}
