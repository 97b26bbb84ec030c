using System.Text.Json.Serialization;

namespace ETRNMonitor.Core.OnPrem;

/// <summary>
/// Display cell of the document sheet. Tone is the only source for the Is* flags; an empty Tone
/// means no status is known, which is distinct from a blank Text.
/// </summary>
public sealed class SheetCellDto
{
    public string Text { get; set; } = string.Empty;
    [JsonIgnore] public bool IsBlank => string.IsNullOrWhiteSpace(Text);
    public string? Note { get; set; }
    public string Tone { get; set; } = string.Empty;
    public bool Bold { get; set; }
    public bool IsSigned => Tone == "signed";
    public bool IsDraft => Tone == "draft";

    public bool IsWithdrawn => Tone == "withdrawn";
    public bool IsError => Tone == "error";
    [JsonIgnore] public bool IsMissing => string.IsNullOrEmpty(Tone);

    /// <summary>
    /// A non-blank Note always wins over the tone caption; an unknown tone with no note yields an
    /// empty hint.
    /// </summary>
    public string Hint => !string.IsNullOrWhiteSpace(Note) ? Note! : Tone switch
    {
        "signed" => "Подписан",
        "draft" => "Создан, не подписан",
        "withdrawn" => "Отменён",
        "error" => "Ошибка",
        _ => string.Empty,
    };
}

/// <summary>
/// One poll result. Snapshot marks a full state rather than a delta, as its name and SyncPhase
/// suggest; the lists default to empty so consumers never see null.
/// </summary>
public sealed class OfficeChangeBatchDto
{
    public DateTimeOffset ServerTime { get; set; }
    public bool Snapshot { get; set; }
    public string SyncPhase { get; set; } = string.Empty;
    public IReadOnlyList<DocumentListItemDto> Documents { get; set; } = Array.Empty<DocumentListItemDto>();
    public IReadOnlyList<EventItemDto> Events { get; set; } = Array.Empty<EventItemDto>();
}

public sealed class TitleStageDto
{
    public string Knd { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    public int Number { get; set; }
    public bool Required { get; set; }
    public bool Present { get; set; }
    public string? Status { get; set; }
    public string? StageName { get; set; }
    /// <summary>
    /// Display text only; Required is not consulted, so a missing required stage reads the same as
    /// a missing optional one.
    /// </summary>
    public string Fact => Present ? "есть" : "нет";
}

/// <summary>
/// Узел маршрута движения (строка таблицы в окне детализации).
/// Иконка и колонки вынесены в оболочку — так это не зависит от Avalonia.
/// </summary>
public sealed class PathStageDto
{
    /// <summary>Стабильный ключ маршрута, не содержащий решений или кода XML-вопроса.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Тип шага: условные обозначения как на схеме движения.</summary>
    public string Icon { get; set; } = string.Empty;

    /// <summary>Что за документ или событие («Подтверждение»).</summary>
    public string Caption { get; set; } = string.Empty;

    /// <summary>Состояние документа (только для строки документа).</summary>
    public string? Status { get; set; }

    /// <summary>Код XML-обмена.</summary>
    public string? Knd { get; set; }

    /// <summary>ID документа поставщика.</summary>
    public string? ExternalId { get; set; }

    /// <summary>URL карточки в web-кабинете.</summary>
    public string? OpenUrl { get; set; }

    /// <summary>Тип в терминах провайдера: ActDoc, UPDactDoc, TORG12Doc и т.д.</summary>
    public string? DocumentKind { get; set; }

    /// <summary>Номер документа внутри шага. Индексы и сведения об обмене в столбец не попадают.</summary>
    public string? DocumentNumber { get; set; }

    /// <summary>Дата, когда шаг стал известен; для документов — дата создания.</summary>
    public DateTimeOffset? OccurredAt { get; set; }

    /// <summary>Уровень вложенности в дереве схемы.</summary>
    public int Depth { get; set; }

    /// <summary>Префикс ветвей, уже вычисленный UI-адаптером.</summary>
    public string TreePrefix { get; set; } = string.Empty;

    /// <summary>Не рисовать линию ветви под ролями пройденных уровней содержащих документов.</summary>
    public IReadOnlyList<bool> Guides { get; set; } = Array.Empty<bool>();

    /// <summary>Это последний ответ на родительский документ.</summary>
    public bool IsLastSibling { get; set; }

    /// <summary>У шага есть ответы или вложенные документы.</summary>
    public bool HasChildren { get; set; }

    /// <summary>Является ли шаг документом из обмена.</summary>
    public bool IsDocument { get; set; }

    /// <summary>Является ли шаг вложенным файлом внутри документа.</summary>
    public bool IsNested { get; set; }

    /// <summary>Документ, открытый в окне. Открытие карточки перерисовывает схему.</summary>
    public bool IsCurrent { get; set; }

    /// <summary>Документ отозван. ProblemKind=cancelled — доменная причина.</summary>
    public bool IsWithdrawn { get; set; }

    /// <summary>Есть проблемное событие.</summary>
    public bool IsProblem { get; set; }

    /// <summary>Вид проблемы: error (ошибка) или cancelled (аннулирование).</summary>
    public string? ProblemKind { get; set; }

    /// <summary>Причина проблемы; для отмен это факт события.</summary>
    public string? ProblemReason { get; set; }

    /// <summary>Кто добавил проблему: Клиент/Оператор или xml:login.</summary>
    public string? ProblemActor { get; set; }

    /// <summary>Когда проблема была зафиксирована или поставлена в обмен.</summary>
    public DateTimeOffset? ProblemAt { get; set; }

    /// <summary>Кто подписал в обмене.</summary>
    public StageActor? Signer { get; set; }

    /// <summary>Стороны из подписанного документа (TORG12: СвПокуп; акт: СвИсх/СвПол и.т.д.).</summary>
    public IReadOnlyList<StageActor> Counterparties { get; set; } = Array.Empty<StageActor>();

    /// <summary>
    /// Подписант и стороны поставщика заполняются только при наличии подписей. Иначе это ожидаемый участник из СФ.
    /// </summary>
    public bool PartiesAreFacts { get; set; }

    /// <summary>
    /// Явный тон из журнала: для одного документа могут быть и подписанные десятки, и последняя ошибка.
    /// </summary>
    public string Tone { get; set; } = string.Empty;

    /// <summary>Поверхностная копия узла.</summary>
    public PathStageDto Clone() => new()
    {
        Key = Key,
        Icon = Icon,
        Caption = Caption,
        Status = Status,
        Knd = Knd,
        ExternalId = ExternalId,
        OpenUrl = OpenUrl,
        DocumentKind = DocumentKind,
        DocumentNumber = DocumentNumber,
        OccurredAt = OccurredAt,
        Depth = Depth,
        TreePrefix = TreePrefix,
        Guides = Guides,
        IsLastSibling = IsLastSibling,
        HasChildren = HasChildren,
        IsDocument = IsDocument,
        IsNested = IsNested,
        IsCurrent = IsCurrent,
        IsWithdrawn = IsWithdrawn,
        IsProblem = IsProblem,
        ProblemKind = ProblemKind,
        ProblemReason = ProblemReason,
        ProblemActor = ProblemActor,
        ProblemAt = ProblemAt,
        Signer = Signer,
        Counterparties = Counterparties,
        PartiesAreFacts = PartiesAreFacts,
        Tone = Tone,
    };

    /// <summary>
    /// Tone names are compared ordinally and case-sensitively throughout, so "Signed" counts as no
    /// tone.
    /// </summary>
    public string CurrentMark => IsCurrent ? "сейчас" : string.Empty;

    /// <summary>Статус-плашка затронутого шага; в сухой схеме тон не задан.</summary>
    [JsonIgnore] public string BadgeText => ResolvedTone() switch
    {
        "withdrawn" => "Отменён",
        "error" => "Ошибка",
        "signed" => "Подписано",
        "draft" => "Ожидает",
        _ => string.Empty,
    };

    /// <summary>
    /// A badge exists only when the resolved tone is one of the four known values; any other
    /// explicit Tone hides the badge.
    /// </summary>
    [JsonIgnore] public bool HasBadge => BadgeText.Length > 0;

    [JsonIgnore] public string BadgeTone => ResolvedTone() switch
    {
        "withdrawn" => "bad",
        "error" => "error",
        "draft" => "wait",
        "signed" => "ok",
        _ => string.Empty,
    };

    /// <summary>
    /// Символ-пиктограмма плашки в шрифте Segoe Fluent Icons.
    /// </summary>
    [JsonIgnore] public string BadgeIcon => BadgeTone switch
    {
        "wait" => "\uE823",
        "bad" => "\uE711",
        "error" => "\uE7BA",
        _ => "\uE73E",
    };

    /// <summary>Для разметки плашки как переключателя и контрактных тестов.</summary>
    [JsonIgnore] public bool BadgeOk => HasBadge && BadgeTone == "ok";
    /// <summary>
    /// Each flag requires HasBadge because BadgeIcon falls back to the check mark for an empty
    /// tone.
    /// </summary>
    [JsonIgnore] public bool BadgeWait => HasBadge && BadgeTone == "wait";
    [JsonIgnore] public bool BadgeBad => HasBadge && BadgeTone == "bad";
    [JsonIgnore] public bool BadgeError => HasBadge && BadgeTone == "error";

    /// <summary>
    /// An explicit Tone always overrides the flags. Otherwise withdrawal outranks error, and a step
    /// with no problem is "draft" only when it is the current document, so an untouched scheme
    /// shows no badges.
    /// </summary>
    private string ResolvedTone()
    {
        if (!string.IsNullOrEmpty(Tone)) return Tone;
        if (IsWithdrawn || string.Equals(ProblemKind, "cancelled", StringComparison.Ordinal)) return "withdrawn";
        if (IsProblem || string.Equals(ProblemKind, "error", StringComparison.Ordinal)) return "error";
        return IsCurrent ? "draft" : string.Empty;
    }

    /// <summary>
    /// A default timestamp (year 1, zero offset) counts as unknown, so nothing is shown for an
    /// unset value that was serialized anyway.
    /// </summary>
    public bool HasOccurredAt => OccurredAt is { } value && value != default;

    /// <summary>
    /// Fixed UTC+3, not local time: 2024-05-01T21:30Z is shown as 02.05.24 00:30 on every machine.
    /// </summary>
    public string OccurredLabel => HasOccurredAt
        ? OccurredAt!.Value.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yy HH:mm")
        : string.Empty;

    /// <summary>
    /// A signer with a blank Who is treated as absent even if Role is set.
    /// </summary>
    public bool HasSigner => Signer is not null && !string.IsNullOrWhiteSpace(Signer.Who);

    public bool HasCounterparties => Counterparties.Count > 0;
    /// <summary>
    /// Only document rows with an external id can be opened; nested or event steps without one
    /// cannot.
    /// </summary>
    public bool CanOpen => IsDocument && !string.IsNullOrWhiteSpace(ExternalId);

    /// <summary>Текст подписанта для строки: фамилия.</summary>
    public string SignerCaption => HasSigner
        ? "Подписал: " + Signer!.Who + (string.IsNullOrWhiteSpace(Signer.Role)
            ? string.Empty
            : " (" + Signer.Role + ")")
        : string.Empty;

    /// <summary>У документа должен быть виден и статус «Подписано», и вопрос из обмена.</summary>
    public bool HasProblem => !string.IsNullOrWhiteSpace(ProblemKind);

    /// <summary>
    /// Any ProblemKind other than "error", including unknown values, is captioned as a
    /// cancellation.
    /// </summary>
    public string ProblemCaption => HasProblem
        ? (string.Equals(ProblemKind, "error", StringComparison.Ordinal) ? "Ошибка: " : "Отмена: ")
          + (string.IsNullOrWhiteSpace(ProblemReason) ? "без пояснения" : ProblemReason)
        : string.Empty;

    /// <summary>Кто и когда добавил проблему. Для не-оператора показываем login из xml.</summary>
    public string ProblemActorCaption
    {
        get
        {
            // Same fixed UTC+3 rule and default-as-unknown check as OccurredLabel.
            string? when = ProblemAt is { } at && at != default
                ? at.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yy HH:mm")
                : null;
            // A whitespace-only actor counts as absent: the time alone is shown, and with no time
            // the caption is empty, so HasProblemActor stays false.
            if (!string.IsNullOrWhiteSpace(ProblemActor) && when is not null)
                return ProblemActor!.Trim() + ", " + when;
            return (string.IsNullOrWhiteSpace(ProblemActor) ? when : ProblemActor.Trim()) ?? string.Empty;
        }
    }

    public bool HasProblemActor => ProblemActorCaption.Length > 0;

    public string ProblemSummary
    {
        get
        {
            // ProblemCaption can be empty when there is no problem, leaving "Caption — " with a
            // trailing dash.
            var head = string.IsNullOrWhiteSpace(Caption) ? ProblemCaption : Caption + " — " + ProblemCaption;
            return HasProblemActor ? head + ". " + ProblemActorCaption : head;
        }
    }

    /// <summary>Стороны из документа; для неподписанной: какие участники подготовки и кому предназначен XML.</summary>
    public string PartiesCaption
    {
        get
        {
            // Without PartiesAreFacts the list names intended recipients, hence the "Для: "
            // prefix.
            if (Counterparties.Count == 0) return string.Empty;
            var list = string.Join("; ", Counterparties.Select(static item => item.Caption));
            return !PartiesAreFacts ? "Для: " + list : list;
        }
    }

    /// <summary>Полная строка — для автоматизации и контрактных тестов.</summary>
    public string Line => Icon + "  " + Caption + (string.IsNullOrWhiteSpace(Status) ? string.Empty : " · " + Status)
                          + (IsCurrent ? "  ← сейчас" : string.Empty);
}

/// <summary>Расширенная сторона сохранённого документа из обмена.</summary>
public sealed class RelatedObjectDto
{
    public string Kind { get; set; } = string.Empty;
    public string KindLabel { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string? Number { get; set; }
    public string? StateName { get; set; }

    public string Caption => KindLabel + (string.IsNullOrWhiteSpace(Number) ? string.Empty : " " + Number);
}

public sealed class EventItemDto
{
    public string EventId { get; set; } = string.Empty;
    public string ProviderId { get; set; } = string.Empty;
    public Guid ConnectionId { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset OccurredAt { get; set; }
    public string? Comment { get; set; }
    public string? IncomingKnd { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Inn { get; set; }
    public string? ChangeTitle { get; set; }
    public string? ChangeBody { get; set; }
    public string? StageCaption { get; set; }
    public string? DocumentKind { get; set; }
    public bool Notify { get; set; }

    /// <summary>
    /// Unlike the route scheme, events use the machine's local time zone.
    /// </summary>
    public string OccurredLabel => OccurredAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Статический заголовок таблицы только «ДатаВремя · Наименование»; гарантированный статус — отдельной колонкой.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(ChangeTitle) ? ChangeTitle! : Name;

    /// <summary>Подпись для очереди в щите; запись обмена всегда читается через номер документа и сообщение.</summary>
    public string Caption => OccurredLabel + " · " + (ChangeBody ?? (DocumentNumber ?? ExternalId) + " · " + DisplayName +
                             (string.IsNullOrWhiteSpace(StageCaption) ? string.Empty : " · " + StageCaption));

    /// <summary>
    /// Either part may be missing; the separator appears only when both are non-empty.
    /// </summary>
    public string InnAndComment
    {
        get
        {
            // Null and empty are treated alike, so whitespace-only values are kept as they are.
            var inn = Inn ?? string.Empty;
            var comment = Comment ?? string.Empty;
            if (inn.Length == 0) return comment;
            return comment.Length == 0 ? inn : inn + " · " + comment;
        }
    }
}

/// <summary>Полный документ обмена = строка списка + обязательный маршрут.</summary>
public sealed class DocumentDetailDto : DocumentListItemDto
{
    public IReadOnlyList<TitleStageDto> Stages { get; set; } = Array.Empty<TitleStageDto>();
    public IReadOnlyList<EventItemDto> Events { get; set; } = Array.Empty<EventItemDto>();
}

public sealed class OpenDocumentResponseDto
{
    public string? OpenUrl { get; set; }
}
