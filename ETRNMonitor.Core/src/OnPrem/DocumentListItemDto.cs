/*
 * Represents one row of the document register as a bindable object: raw fields are filled by a
 * loader or by CopyFrom, and read-only properties are recomputed from them on every read for
 * display, filtering, searching and sorting. Most setters go through Set, which skips unchanged
 * values and raises PropertyChanged for the property and for the derived properties that read it.
 * For status-bearing fields, Set also raises events for every row-tone and badge property through
 * NotifySheet; Route raises its own events. Row state follows a fixed precedence: header
 * cancellation, then errors, then drafts or signing progress. Sorting and date filters parse the
 * assignment or order date text in dd.MM.yy form with a fixed +03:00 offset, and text that does
 * not parse sorts last and fails any date bound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ETRNMonitor.Core.OnPrem
{
    public class DocumentListItemDto : INotifyPropertyChanged
    {
        private string _number;
        private DateOnly? _date;
        private string _ourInn;
        /// <summary>
        /// Counterparty, Titles, DocumentKind and the text fields below start as empty strings
        /// rather than null, so Caption and the Has* checks read text on a fresh row.
        /// </summary>
        private string _counterparty = string.Empty;
        private string _stateName;
        private string _stageName;
        private string _titles = string.Empty;
        private string _journeyId;
        private string _documentKind = string.Empty;
        private string _kindLabel;
        private string _lastStatus;
        private string _lastStageIcon;
        private string _lastStageKey;
        /// <summary>
        /// The lists start empty, and their setters turn null into an empty array, so PathLabel,
        /// ProblemStages and NumberedDocuments can enumerate them without null checks.
        /// </summary>
        private IReadOnlyList<PathStageDto> _pathStages = Array.Empty<PathStageDto>();
        private IReadOnlyList<RelatedObjectDto> _relatedObjects = Array.Empty<RelatedObjectDto>();
        private bool _unread;
        private bool _isComplete;
        private bool _isWithdrawn;
        private bool _hasCancelled;
        private bool _hasError;
        private bool _isExpanded;
        private string _openUrl;
        private string _customer = string.Empty;
        private string _assignmentDate = string.Empty;
        /// <summary>
        /// ReceiptDate, OrderDate, Carrier and Driver can become null through their setters;
        /// TrySheetTime turns a null date into empty text, which fails to parse.
        /// </summary>
        private string? _receiptDate = string.Empty;
        private string? _orderDate = string.Empty;
        private string _loadingDate = string.Empty;
        private string _route = string.Empty;
        private string? _carrier = string.Empty;
        private string? _driver = string.Empty;
        /// <summary>
        /// Each cell starts as a new SheetCellDto, and every cell setter replaces null with a fresh
        /// one. Because these fields are private and written only here and in those setters,
        /// Cells(), EtrnFullySigned and WaybillOpen never meet a null cell, even where the property
        /// type is nullable.
        /// </summary>
        private SheetCellDto? _assignmentDateCell = new();
        private SheetCellDto? _customerCell = new();
        private SheetCellDto _assignment = new();
        private SheetCellDto? _receiptDateCell = new();
        private SheetCellDto? _receipt = new();
        private SheetCellDto? _orderDateCell = new();
        private SheetCellDto? _transportOrder = new();
        private SheetCellDto? _routeCell = new();
        private SheetCellDto? _carrierCell = new();
        private SheetCellDto? _driverCell = new();
        private SheetCellDto _consignment = new();
        private SheetCellDto _sent = new();
        private SheetCellDto _driverAccepted = new();
        private SheetCellDto _consigneeAccepted = new();
        private SheetCellDto _cargoIssued = new();
        private DateTimeOffset _updatedAt;
        /// <summary>
        /// ViewersLabel is the only field that CopyFrom skips when the source value is empty, so a
        /// refresh without viewer data keeps the label already shown.
        /// </summary>
        private string _viewersLabel = string.Empty;

        /// <summary>
        /// ConnectionId, ExternalId and ProviderId are plain auto-properties: they raise no change
        /// events, and CopyFrom does not copy them, so a row keeps its own values across CopyFrom.
        /// </summary>
        public Guid ConnectionId { get; set; }
        public string ExternalId { get; set; } = string.Empty;
        public string ProviderId { get; set; } = string.Empty;
        /// <summary>
        /// A blank JourneyId falls back to ExternalId on read, so CompareSheet always has a value
        /// for its tie-breaker; the setter compares against the stored field, not against this
        /// fallback.
        /// </summary>
        public string JourneyId { get => string.IsNullOrWhiteSpace(_journeyId) ? ExternalId : _journeyId; set => Set(ref _journeyId, value, nameof(PathLabel)); }
        public string DocumentKind { get => _documentKind; set => Set(ref _documentKind, value); }
        public string? KindLabel { get => _kindLabel; set => Set(ref _kindLabel, value); }
        public string? LastStatus { get => _lastStatus; set => Set(ref _lastStatus, value, nameof(Caption)); }
        public string? LastStageIcon { get => _lastStageIcon; set => Set(ref _lastStageIcon, value); }
        public string? LastStageKey { get => _lastStageKey; set => Set(ref _lastStageKey, value); }
        public IReadOnlyList<PathStageDto> PathStages
        {
            get => _pathStages;
            // With four names, the last one lands in Set's name parameter, which the caller name
            // would otherwise fill; both give PathStages, so the list's own event is raised once.
            // ProblemStages and HasProblems are recomputed on read and are notified along with it.
            set => Set(ref _pathStages, value ?? Array.Empty<PathStageDto>(), nameof(PathLabel), nameof(ProblemStages), nameof(HasProblems), nameof(PathStages));
        }
        public IReadOnlyList<RelatedObjectDto> RelatedObjects
        {
            get => _relatedObjects;
            // Same four-name pattern: RelatedObjects fills Set's name slot, while PathLabel,
            // PopupTitle and CabinetLinkLabel read the list and are notified with it.
            set => Set(ref _relatedObjects, value ?? Array.Empty<RelatedObjectDto>(), nameof(PathLabel), nameof(PopupTitle), nameof(CabinetLinkLabel), nameof(RelatedObjects));
        }

        /// <summary>
        /// These strings are the part keys that SheetText, KindMatches and IsNameSearch switch on;
        /// a part matching none of them is treated as the assignment column.
        /// </summary>
        public const string SearchAssignment = "Поручение";
        public const string SearchReceipt = "Расписка";
        public const string SearchOrder = "Заказ на перевозку";
        public const string SearchEtrn = "ЭТрН";
        public const string SearchCustomer = "Заказчик";
        public const string SearchCarrier = "Перевозчик";
        public const string SearchDriver = "Водитель";
        /// <summary>
        /// NumberSearchParts lists all seven keys; CarrierNumberSearchParts keeps four of them and
        /// leaves out the assignment, receipt and customer keys.
        /// </summary>
        public static readonly string[] NumberSearchParts = [
            SearchAssignment, SearchReceipt, SearchOrder, SearchEtrn, SearchCustomer, SearchCarrier, SearchDriver
        ];
        public static readonly string[] CarrierNumberSearchParts = [
            SearchOrder, SearchEtrn, SearchCarrier, SearchDriver
        ];

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Caption, PopupTitle and PathLabel read Number, and each falls back to ExternalId only
        /// when Number is null, not when it is empty.
        /// </summary>
        public string? Number { get => _number; set => Set(ref _number, value, nameof(Caption), nameof(PopupTitle), nameof(PathLabel)); }
        public DateOnly? Date { get => _date; set => Set(ref _date, value, nameof(DateLabel)); }
        public string? OurInn { get => _ourInn; set => Set(ref _ourInn, value); }
        public string Counterparty { get => _counterparty; set => Set(ref _counterparty, value, nameof(Caption)); }
        public string? StateName { get => _stateName; set => Set(ref _stateName, value, nameof(Caption)); }
        public string? StageName { get => _stageName; set => Set(ref _stageName, value, nameof(Caption)); }
        public string Titles { get => _titles; set => Set(ref _titles, value); }
        public bool Unread { get => _unread; set => Set(ref _unread, value, nameof(UnreadLabel)); }
        public bool IsComplete { get => _isComplete; set => Set(ref _isComplete, value); }
        public bool IsWithdrawn { get => _isWithdrawn; set => Set(ref _isWithdrawn, value); }
        public bool HasCancelled { get => _hasCancelled; set => Set(ref _hasCancelled, value); }
        public bool HasError { get => _hasError; set => Set(ref _hasError, value); }
        public string? OpenUrl { get => _openUrl; set => Set(ref _openUrl, value); }
        /// <summary>
        /// The Has* checks treat whitespace as absent, so a customer made only of spaces gives an
        /// empty CustomerLine; Carrier and Driver below follow the same rule.
        /// </summary>
        public string Customer { get => _customer; set => Set(ref _customer, value, nameof(HasCustomer), nameof(CustomerLine)); }
        public bool HasCustomer => !string.IsNullOrWhiteSpace(Customer);
        public string CustomerLine => HasCustomer ? $"Заказчик: {Customer}" : string.Empty;
        public string AssignmentDate { get => _assignmentDate; set => Set(ref _assignmentDate, value); }
        public string? ReceiptDate { get => _receiptDate; set => Set(ref _receiptDate, value); }
        public string? OrderDate { get => _orderDate; set => Set(ref _orderDate, value); }
        public string LoadingDate { get => _loadingDate; set => Set(ref _loadingDate, value); }
        public string Route
        {
            get => _route;
            set
            {
                // Ordinal comparison counts any change in case or spacing as a change. A null
                // value is stored as an empty string, so HasRoute and SplitRoute never see null
                // from this setter.
                if (string.Equals(_route, value, StringComparison.Ordinal)) return;
                _route = value ?? string.Empty;
                // Set carries at most four names, but Route has five dependents, so the setter
                // raises all six events directly; none of the derived route values is cached.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Route)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRoute)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteFrom)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteTo)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRouteTo)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouteTip)));
            }
        }

        public bool HasRoute => !string.IsNullOrWhiteSpace(_route);
        public string RouteFrom => SplitRoute(_route).From;
        public string RouteTo => SplitRoute(_route).To;
        public bool HasRouteTo => !string.IsNullOrWhiteSpace(RouteTo);
        public string RouteTip
        {
            get
            {
                // When both halves exist they are shown on two lines, so "A — B" gives "A", a
                // newline, then "B". A route without the separator gives just its trimmed text.
                var (from, to) = SplitRoute(_route);
                if (string.IsNullOrWhiteSpace(from)) return to;
                return string.IsNullOrWhiteSpace(to) ? from : from + "\n" + to;
            }
        }

        private static (string From, string To) SplitRoute(string? route)
        {
            // The separator is an em dash with a space on each side, and a hyphen-minus does not
            // count. Splitting into at most two parts keeps later dashes in the destination, so "A
            // — B — C" gives From "A" and To "B — C".
            if (string.IsNullOrWhiteSpace(route)) return (string.Empty, string.Empty);
            var parts = route.Split(" — ", 2, StringSplitOptions.None);
            return parts.Length == 1 ? (parts[0].Trim(), string.Empty) : (parts[0].Trim(), parts[1].Trim());
        }
        /// <summary>
        /// Carrier and Driver can be null; the Has* checks treat null the same as blank, so the
        /// matching Line property is then empty.
        /// </summary>
        public string? Carrier { get => _carrier; set => Set(ref _carrier, value, nameof(HasCarrier), nameof(CarrierLine)); }
        public bool HasCarrier => !string.IsNullOrWhiteSpace(Carrier);
        public string CarrierLine => HasCarrier ? $"Перевозчик: {Carrier}" : string.Empty;
        public string? Driver { get => _driver; set => Set(ref _driver, value, nameof(HasDriver), nameof(DriverLine)); }
        public bool HasDriver => !string.IsNullOrWhiteSpace(Driver);
        public string DriverLine => HasDriver ? $"Водитель: {Driver}" : string.Empty;
        /// <summary>
        /// Assigning a cell raises the cell's own event and, because every cell name is listed in
        /// AffectsSheet, all tone and badge events. Set uses EqualityComparer&lt;T&gt;.Default, so
        /// whether an equal but distinct SheetCellDto counts as a change depends on that type's
        /// Equals.
        /// </summary>
        public SheetCellDto? AssignmentDateCell { get => _assignmentDateCell; set => Set(ref _assignmentDateCell, value ?? new SheetCellDto()); }
        public SheetCellDto? CustomerCell { get => _customerCell; set => Set(ref _customerCell, value ?? new SheetCellDto()); }
        public SheetCellDto Assignment { get => _assignment; set => Set(ref _assignment, value ?? new SheetCellDto()); }
        public SheetCellDto? ReceiptDateCell { get => _receiptDateCell; set => Set(ref _receiptDateCell, value ?? new SheetCellDto()); }
        public SheetCellDto? Receipt { get => _receipt; set => Set(ref _receipt, value ?? new SheetCellDto()); }
        public SheetCellDto? OrderDateCell { get => _orderDateCell; set => Set(ref _orderDateCell, value ?? new SheetCellDto()); }
        public SheetCellDto? TransportOrder { get => _transportOrder; set => Set(ref _transportOrder, value ?? new SheetCellDto()); }
        public SheetCellDto? RouteCell { get => _routeCell; set => Set(ref _routeCell, value ?? new SheetCellDto()); }
        public SheetCellDto? CarrierCell { get => _carrierCell; set => Set(ref _carrierCell, value ?? new SheetCellDto()); }
        public SheetCellDto? DriverCell { get => _driverCell; set => Set(ref _driverCell, value ?? new SheetCellDto()); }
        public SheetCellDto Consignment { get => _consignment; set => Set(ref _consignment, value ?? new SheetCellDto()); }
        public SheetCellDto Sent { get => _sent; set => Set(ref _sent, value ?? new SheetCellDto()); }
        public SheetCellDto DriverAccepted { get => _driverAccepted; set => Set(ref _driverAccepted, value ?? new SheetCellDto()); }
        public SheetCellDto ConsigneeAccepted { get => _consigneeAccepted; set => Set(ref _consigneeAccepted, value ?? new SheetCellDto()); }
        public SheetCellDto CargoIssued { get => _cargoIssued; set => Set(ref _cargoIssued, value ?? new SheetCellDto()); }
        public DateTimeOffset UpdatedAt { get => _updatedAt; set => Set(ref _updatedAt, value); }
        public string ViewersLabel { get => _viewersLabel; set => Set(ref _viewersLabel, value); }
        /// <summary>
        /// System.Text.Json skips IsExpanded, and CopyFrom does not touch it, so a row stays
        /// expanded or collapsed when its data is refreshed.
        /// </summary>
        [JsonIgnore]
        public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
        public string UnreadLabel => Unread ? "●" : string.Empty;

        // Стилизация строки реестра (#sheet-row--done/--progress/--cancelled/--error).
        [JsonIgnore]
        public string RowTone => HeaderCancelled ? "cancelled"
            : HasError || Cells().Any(cell => cell.IsError) ? "error"
            : Cells().Any(cell => cell.IsDraft) ? "progress"
            : IsComplete || Cells().Any(cell => cell.IsSigned) ? "done"
            : "plain";
        /// <summary>
        /// RowTone takes the first matching case: header cancellation, then an error flag or any
        /// error cell, then any draft cell, then completion or any signed cell, otherwise plain. So
        /// a row with one signed cell and one draft cell is progress, not done. Each IsRow flag
        /// evaluates RowTone again on every read.
        /// </summary>
        [JsonIgnore]
        public bool IsRowDone => RowTone == "done";
        [JsonIgnore]
        public bool IsRowProgress => RowTone == "progress";
        [JsonIgnore]
        public bool IsRowCancelled => RowTone == "cancelled";
        [JsonIgnore]
        public bool IsRowError => RowTone == "error";
        [JsonIgnore]
        public bool IsRowPlain => RowTone == "plain";

        // Целостный бейдж строки журнала:
        // отменён > ошибка > завершено > в работе.
        [JsonIgnore]
        public string JourneyBadge => HeaderCancelled ? "Отменён"
            : HasError || Cells().Any(cell => cell.IsError) ? "Ошибка"
            : EtrnFullySigned ? "Завершено"
            : Cells().Any(cell => cell.IsDraft) || WaybillOpen ? "В работе"
            : !IsComplete ? "В работе"
            : "Завершено";

        /// <summary>
        /// The badge text and its tone share their first three steps: cancelled, then error, then a
        /// fully signed consignment chain, which counts as finished even when IsComplete is false.
        /// After that the badge text also checks IsComplete, while the tone is ok whenever no cell
        /// is a draft and the waybill is not open.
        /// </summary>
        [JsonIgnore]
        public string JourneyBadgeTone => HeaderCancelled ? "bad"
            : HasError || Cells().Any(cell => cell.IsError) ? "error"
            : EtrnFullySigned ? "ok"
            : !Cells().Any(cell => cell.IsDraft) && !WaybillOpen ? "ok"
            // Ждём подписей в цепочке ЭТрН.
            : "wait";

        /// <summary>
        /// The first and last steps of the consignment chain must be signed, while each of the
        /// three middle steps only blocks this when it is a draft.
        /// </summary>
        private bool EtrnFullySigned =>
            Consignment.IsSigned
            && CargoIssued.IsSigned
            && !Sent.IsDraft
            && !DriverAccepted.IsDraft
            && !ConsigneeAccepted.IsDraft;

        /// <summary>
        /// The consignment note counts as open only when its cell is not blank, withdrawn or
        /// missing, the row is not complete, and the chain is not fully signed.
        /// </summary>
        private bool WaybillOpen =>
            !Consignment.IsBlank
            && !Consignment.IsWithdrawn
            && !Consignment.IsMissing
            && !IsComplete
            && !EtrnFullySigned;
        /// <summary>
        /// Each tone maps to one glyph string; ok and any unexpected tone share the default glyph.
        /// </summary>
        [JsonIgnore]
        public string JourneyBadgeIcon => JourneyBadgeTone switch
        {
            "bad" => "\uE711",
            "error" => "\uE7BA",
            "wait" => "\uE823",
            _ => "\uE73E",
        };
        [JsonIgnore]
        public bool JourneyBadgeOk => JourneyBadgeTone == "ok";
        [JsonIgnore]
        public bool JourneyBadgeWait => JourneyBadgeTone == "wait";
        [JsonIgnore]
        public bool JourneyBadgeBad => JourneyBadgeTone == "bad";
        [JsonIgnore]
        public bool JourneyBadgeError => JourneyBadgeTone == "error";

        // Ячейки строки, из которых выводятся подсветка (RowTone) и бейдж.
        private IEnumerable<SheetCellDto> Cells()
        {
            // Callers only use Any over this sequence, so the order does not change any result.
            // Each enumeration reads the current cell properties again.
            yield return Assignment;
            yield return AssignmentDateCell;
            yield return CustomerCell;
            yield return Receipt;
            yield return ReceiptDateCell;
            yield return TransportOrder;
            yield return OrderDateCell;
            yield return RouteCell;
            yield return CarrierCell;
            yield return DriverCell;
            yield return Consignment;
            yield return Sent;
            yield return DriverAccepted;
            yield return ConsigneeAccepted;
            yield return CargoIssued;
        }
        /// <summary>
        /// A null Date gives an empty label; the pattern is fixed, so the label does not follow a
        /// regional date order.
        /// </summary>
        public string DateLabel => Date?.ToString("yyyy-MM-dd") ?? string.Empty;
        public string PathLabel
        {
            get
            {
                // Each related object contributes its KindLabel, plus a space and its number when
                // the number is not blank. For example, objects labelled X with number 12 and Y
                // without a number give "X 12 → Y".
                if (RelatedObjects.Count > 0)
                    return string.Join(" → ", RelatedObjects.Select(item => $"{item.KindLabel}{(string.IsNullOrWhiteSpace(item.Number) ? string.Empty : $" {item.Number}")}"));
                return Number ?? ExternalId;
            }
        }
        public string PopupTitle
        {
            get
            {
                // Only assignment and transport order captions are used, in list order, with blank
                // ones dropped; if none remain, the title falls back to Number, then to
                // ExternalId.
                var parts = RelatedObjects
                    .Where(item => item.Kind is "forwarder_assignment" or "transport_order")
                    .Select(item => item.Caption)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToArray();
                return parts.Length == 0 ? Number ?? ExternalId : string.Join(" · ", parts);
            }
        }
        /// <summary>
        /// An assignment wins over a transport order, and either wins over the row's own
        /// ExternalId; a matching object whose ExternalId is null passes on to the next choice.
        /// </summary>
        public string CabinetExternalId =>
            RelatedObjects.FirstOrDefault(item => item.Kind == "forwarder_assignment")?.ExternalId
            ?? RelatedObjects.FirstOrDefault(item => item.Kind == "transport_order")?.ExternalId
            ?? ExternalId;
        /// <summary>
        /// The label follows the same precedence as CabinetExternalId but checks only whether an
        /// object of that kind exists, not its id.
        /// </summary>
        public string CabinetLinkLabel =>
            RelatedObjects.Any(item => item.Kind == "forwarder_assignment")
                ? "Открыть поручение в кабинете оператора"
                : RelatedObjects.Any(item => item.Kind == "transport_order")
                    ? "Открыть заказ в кабинете оператора"
                    : "Открыть в кабинете оператора";
        /// <summary>
        /// The status part falls through LastStatus, StateName and StageName only on null, so an
        /// empty LastStatus yields an empty third part.
        /// </summary>
        public string Caption => $"{Number ?? ExternalId} · {Counterparty} · {LastStatus ?? StateName ?? StageName ?? string.Empty}";
        public bool HasProblems => ProblemStages.Count > 0;
        /// <summary>
        /// ProblemStages builds a new array on every read, and HasProblems reads it, so each
        /// HasProblems check filters PathStages again.
        /// </summary>
        public IReadOnlyList<PathStageDto> ProblemStages => PathStages.Where(item => item.HasProblem).ToArray();

        /// <summary>
        /// Видимость строки реестра по фильтрам: отменённые строки показывает фильтр
        /// «Отменённые», ошибочные — «Записи с ошибками»; остальные строки попадают
        /// в «Завершённые» или «Не завершённые».
        /// </summary>
        public bool PassesSheetFilter(bool showIncomplete, bool showCompleted, bool showCancelled, bool showErrors)
        {
            // Header cancellation overrides every other flag: such a row shows only under the
            // cancelled filter.
            if (HeaderCancelled) return showCancelled;
            // A row that merely has a cancelled part shows when the cancelled filter is on;
            // otherwise it falls to the rules below. For example, a row with HasCancelled and
            // HasError set and both of those filters off is hidden.
            if (HasCancelled && showCancelled) return true;
            if (HasError && showErrors) return true;
            // An error row never reaches the completion check, so turning on the completed or
            // incomplete filter alone does not show it.
            if (HasError) return false;
            return IsComplete ? showCompleted : showIncomplete;
        }

        /// <summary>Поиск по заказчику, перевозчику или водителю не сравнивается с номером документа.</summary>
        public static bool IsNameSearch(string? part) =>
            part == SearchCustomer || part == SearchCarrier || part == SearchDriver;

        /// <summary>Поиск по одной ячейке реестра; пустой запрос сравнению не подлежит.</summary>
        public bool MatchesSheetNumber(string part, string query)
        {
            // An empty or whitespace query matches every row. Otherwise the trimmed query is
            // searched case-insensitively, first in the visible cell text and then in related
            // document numbers.
            if (string.IsNullOrWhiteSpace(query)) return true;
            var needle = query.Trim();
            if (SheetText(part)?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true) return true;
            return NumberedDocuments(part).Any(number => number.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Что показано в ячейке выбранного столбца.</summary>
        private string? SheetText(string part) => part switch
        {
            SearchReceipt => Receipt.Text,
            SearchOrder => TransportOrder.Text,
            SearchEtrn => Consignment.Text,
            SearchCustomer => Customer,
            SearchCarrier => Carrier,
            SearchDriver => Driver,
            _ => Assignment.Text,
        };

        /// <summary>Номера связанных документов, в том числе всех шагов цепочки ЭТрН.</summary>
        private IEnumerable<string> NumberedDocuments(string part)
        {
            // Related objects are yielded before document stages. The sequence is lazy, so Any in
            // MatchesSheetNumber stops at the first hit. KindMatches is false for the customer,
            // carrier and driver keys, so those searches compare cell text only.
            foreach (var item in RelatedObjects)
                if (KindMatches(part, item.Kind) && !string.IsNullOrWhiteSpace(item.Number))
                    yield return item.Number!;
            foreach (var item in PathStages)
                if (item.IsDocument && KindMatches(part, item.DocumentKind) && !string.IsNullOrWhiteSpace(item.DocumentNumber))
                    yield return item.DocumentNumber!;
        }

        /// <summary>
        /// Receipt search covers both receipt kinds, and an unknown part key falls to the default
        /// and matches assignments, in step with SheetText.
        /// </summary>
        private static bool KindMatches(string part, string? kind) => part switch
        {
            SearchReceipt => kind is "forwarder_receipt" or "warehouse_receipt",
            SearchOrder => kind == "transport_order",
            SearchEtrn => kind == "consignment_note",
            SearchCustomer or SearchCarrier or SearchDriver => false,
            _ => kind == "forwarder_assignment",
        };

        /// <summary>Сортирует по дате и времени; строки без распознанной даты уходят вниз.
        /// По умолчанию — по дате поручения, <paramref name="byOrderDate"/> — по дате заявки.</summary>
        public static void SortSheet(List<DocumentListItemDto> rows, bool byOrderDate = false)
        {
            // A null list throws before sorting. List.Sort is not stable, but CompareSheet breaks
            // date ties by JourneyId, so rows with distinct JourneyIds come out in the same order
            // on every sort.
            ArgumentNullException.ThrowIfNull(rows);
            rows.Sort((left, right) => CompareSheet(left, right, byOrderDate));
        }

        /// <summary>Порядок сортировки строк реестра: новые выше, при равной дате — по номеру строки.</summary>
        public static int CompareSheet(DocumentListItemDto left, DocumentListItemDto right, bool byOrderDate = false)
        {
            ArgumentNullException.ThrowIfNull(left);
            ArgumentNullException.ThrowIfNull(right);
            var leftText = byOrderDate ? left.OrderDate : left.AssignmentDate;
            var leftTime = SheetMomentOrMin(leftText);
            var rightTime = SheetMomentOrMin(byOrderDate ? right.OrderDate : right.AssignmentDate);
            // Comparing right to left puts later moments first, and an unparsable date becomes
            // DateTimeOffset.MinValue and sinks to the bottom. A date-only value parses as
            // midnight, so on the same day a row stamped 10:00 comes before it.
            var byDate = rightTime.CompareTo(leftTime);
            if (byDate != 0) return byDate;
            // Ties fall back to an ascending ordinal comparison of JourneyId, which itself falls
            // back to ExternalId when blank.
            return string.CompareOrdinal(left.JourneyId, right.JourneyId);
        }

        /// <summary>День поручения, по которому отсекается строка фильтра дат.</summary>
        public bool PassesAssignmentDate(DateOnly? from, DateOnly? to) => PassesSheetDate(false, from, to);

        /// <summary>День строки по той дате, которой она отсеивается под столбцом — поручения или заявки.</summary>
        public bool PassesSheetDate(bool byOrderDate, DateOnly? from, DateOnly? to)
        {
            // With no bounds, every row passes, even one whose date does not parse; once any bound
            // is set, an unparsable date hides the row.
            if (from is null && to is null) return true;
            if (!TrySheetDay(byOrderDate ? OrderDate : AssignmentDate, out var day)) return false;
            // Reversed bounds are swapped, so a from of day 10 and a to of day 5 act as the range
            // from day 5 to day 10; a single bound is used as given. Both ends are inclusive.
            var (left, right) = from is null || to is null || from <= to ? (from, to) : (to, from);
            if (left is not null && day < left) return false;
            return right is null || day <= right;
        }

        private static DateTimeOffset SheetMomentOrMin(string? text) =>
            TrySheetTime(text, out var moment) ? moment : DateTimeOffset.MinValue;

        private static bool TrySheetDay(string? text, out DateOnly day)
        {
            if (!TrySheetTime(text, out var moment)) { day = default; return false; }
            // moment.DateTime is the clock time as parsed, not converted by the +03:00 offset, so
            // the day is the one written in the text.
            day = DateOnly.FromDateTime(moment.DateTime);
            return true;
        }

        private static bool TrySheetTime(string? text, out DateTimeOffset at)
        {
            at = default;
            // Only these two exact patterns parse, under the invariant culture, so a four-digit
            // year, seconds or a different separator makes the text fail. Null text becomes empty,
            // which also fails.
            if (!DateTime.TryParseExact(
                text?.Trim() ?? string.Empty,
                ["dd.MM.yy HH:mm", "dd.MM.yy"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var local))
            {
                return false;
            }
            // DateTimeStyles.None leaves the parsed kind unspecified, which the DateTimeOffset
            // constructor accepts with any offset. Every sheet time is pinned to UTC+03:00, so
            // comparisons do not depend on the machine's time zone.
            at = new DateTimeOffset(local, TimeSpan.FromHours(3));
            return true;
        }

        /// <summary>
        /// A row has a header document when its assignment or transport order cell is not missing.
        /// HeaderCancelled is checked first by RowTone, the badges and PassesSheetFilter, and it
        /// lets a withdrawn consignment or HasCancelled cancel the whole row only when there is no
        /// header document.
        /// </summary>
        private bool HasHeaderDocument => !Assignment.IsMissing || !TransportOrder.IsMissing;

        /// <summary>Строка целиком считается отменённой: отозван заголовочный документ или вся строка;
        /// без заголовочного документа — также при отзыве ЭТрН или отмене.</summary>
        private bool HeaderCancelled =>
            Assignment.IsWithdrawn
            || TransportOrder.IsWithdrawn
            || IsWithdrawn
            || !HasHeaderDocument && (Consignment.IsWithdrawn || HasCancelled);

        public void CopyFrom(DocumentListItemDto source)
        {
            // Every value goes through the public setters, so only fields that differ raise
            // events, and each changed sheet-affecting field raises the full NotifySheet set once.
            // ConnectionId, ExternalId, ProviderId and IsExpanded are not copied and keep this
            // row's values.
            ArgumentNullException.ThrowIfNull(source);
            Number = source.Number;
            Date = source.Date;
            OurInn = source.OurInn;
            Counterparty = source.Counterparty;
            StateName = source.StateName;
            StageName = source.StageName;
            Titles = source.Titles;
            // Reading source.JourneyId returns the source's ExternalId when its own journey id is
            // blank, so that fallback becomes a stored value in this row.
            JourneyId = source.JourneyId;
            DocumentKind = source.DocumentKind;
            KindLabel = source.KindLabel;
            LastStatus = source.LastStatus;
            LastStageIcon = source.LastStageIcon;
            LastStageKey = source.LastStageKey;
            // The lists are assigned without copying, so this row and the source refer to the same
            // list instances.
            PathStages = source.PathStages;
            RelatedObjects = source.RelatedObjects;
            Unread = source.Unread;
            IsComplete = source.IsComplete;
            IsWithdrawn = source.IsWithdrawn;
            HasCancelled = source.HasCancelled;
            HasError = source.HasError;
            OpenUrl = source.OpenUrl;
            Customer = source.Customer;
            LoadingDate = source.LoadingDate;
            Route = source.Route;
            Carrier = source.Carrier;
            Driver = source.Driver;
            AssignmentDate = source.AssignmentDate;
            ReceiptDate = source.ReceiptDate;
            OrderDate = source.OrderDate;
            AssignmentDateCell = source.AssignmentDateCell;
            CustomerCell = source.CustomerCell;
            Assignment = source.Assignment;
            ReceiptDateCell = source.ReceiptDateCell;
            Receipt = source.Receipt;
            OrderDateCell = source.OrderDateCell;
            TransportOrder = source.TransportOrder;
            RouteCell = source.RouteCell;
            CarrierCell = source.CarrierCell;
            DriverCell = source.DriverCell;
            Consignment = source.Consignment;
            Sent = source.Sent;
            DriverAccepted = source.DriverAccepted;
            ConsigneeAccepted = source.ConsigneeAccepted;
            CargoIssued = source.CargoIssued;
            UpdatedAt = source.UpdatedAt;
            if (!string.IsNullOrEmpty(source.ViewersLabel)) ViewersLabel = source.ViewersLabel;
        }

        private void Set<T>(ref T field, T value, string? also = null, string? extra = null, string? more = null,
            [CallerMemberName] string? name = null)
        {
            // The default comparer handles null on either side, and an equal value returns before
            // anything is stored or raised.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            // The member name is raised first, then up to three dependent names in argument order.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (also is not null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(also));
            if (extra is not null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(extra));
            if (more is not null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(more));
            // AffectsSheet matches the set property against the cells and flags that RowTone and
            // the badges read. Text fields such as Customer or the date strings are not in that
            // list, so changing them raises no tone events.
            if (AffectsSheet(name)) NotifySheet();
        }

        // Изменения полей, из которых выводится состояние строки реестра.
        private static bool AffectsSheet(string? name) => name is
            nameof(Assignment) or nameof(Receipt) or nameof(TransportOrder) or nameof(Consignment)
            or nameof(Sent) or nameof(DriverAccepted) or nameof(ConsigneeAccepted) or nameof(CargoIssued)
            or nameof(AssignmentDateCell) or nameof(ReceiptDateCell) or nameof(OrderDateCell) or nameof(RouteCell)
            or nameof(CustomerCell) or nameof(CarrierCell) or nameof(DriverCell)
            or nameof(IsComplete) or nameof(IsWithdrawn) or nameof(HasError) or nameof(HasCancelled);

        private void NotifySheet()
        {
            // All thirteen derived names are raised without checking whether their values changed,
            // because none of them is stored and there is no old value to compare.
            foreach (var name in new[]
            {
                nameof(RowTone), nameof(IsRowDone), nameof(IsRowProgress), nameof(IsRowCancelled),
                nameof(IsRowError), nameof(IsRowPlain), nameof(JourneyBadge), nameof(JourneyBadgeTone),
                nameof(JourneyBadgeIcon), nameof(JourneyBadgeOk), nameof(JourneyBadgeWait),
                nameof(JourneyBadgeBad), nameof(JourneyBadgeError),
            })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
