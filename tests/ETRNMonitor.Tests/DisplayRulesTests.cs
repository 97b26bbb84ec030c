using System.Collections.ObjectModel;
using System.Collections.Specialized;
using ETRNMonitor.Core;
using ETRNMonitor.Core.OnPrem;
using ETRNMonitor.Provider.Abstractions;

namespace ETRNMonitor.Tests;

public class DisplayRulesTests
{
    [Fact]
    public void SyncToKeepsRowIdentity()
    {
        var (a, b, c, d) = (new object(), new object(), new object(), new object());
        var rows = new ObservableCollection<object> { a, b, c, a };

        var actions = new List<NotifyCollectionChangedAction>();
        rows.CollectionChanged += (_, change) => actions.Add(change.Action);

        // The duplicate c in the target collapses. Existing objects are moved rather than
        // replaced, so bound views keep their row instances.
        SheetRows.SyncTo(rows, [c, a, d, c]);

        Assert.Equal([c, a, d], rows);
        Assert.Same(c, rows[0]);
        // Removes come first (b and the trailing a), then one move, then the one add.
        Assert.Equal([NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Move, NotifyCollectionChangedAction.Add], actions);
    }

    [Fact]
    public void SheetCellHintAndTitleFact()
    {
        // Hint follows the tone. The error tone shows the note, and an unknown tone gives empty
        // text.
        Assert.Equal("Подписан", new SheetCellDto { Tone = SheetTone.Signed }.Hint);
        Assert.Equal("Отменён", new SheetCellDto { Tone = SheetTone.Withdrawn }.Hint);
        Assert.Equal("Аннулирован", new SheetCellDto { Tone = SheetTone.Error, Note = "Аннулирован" }.Hint);
        Assert.Equal(string.Empty, new SheetCellDto { Tone = "other" }.Hint);
        Assert.Equal("есть", new TitleStageDto { Present = true }.Fact);
        Assert.Equal("нет", new TitleStageDto { Required = true }.Fact);
    }

    [Fact]
    public void PathStageBadgesFollowToneThenFlags()
    {
        // A signed tone outranks the withdrawn flag. After tone, a problem kind, a plain problem
        // and then the current flag decide the badge.
        Assert.Equal(("Подписано", "ok"), Badge(new PathStageDto { Tone = "signed", IsWithdrawn = true }));
        Assert.Equal(("Отменён", "bad"), Badge(new PathStageDto { IsProblem = true, ProblemKind = "cancelled" }));
        Assert.Equal(("Ошибка", "error"), Badge(new PathStageDto { IsProblem = true }));
        Assert.Equal(("Ожидает", "wait"), Badge(new PathStageDto { IsCurrent = true }));
        // Tone is matched case-sensitively, so "Signed" earns no badge.
        var plain = new PathStageDto { Tone = "Signed" };
        Assert.Equal((string.Empty, string.Empty), Badge(plain));
        Assert.False(plain.HasBadge || plain.BadgeOk || plain.BadgeWait);
        Assert.True(new PathStageDto { IsCurrent = true }.BadgeWait);
    }

    private static (string, string) Badge(PathStageDto stage) => (stage.BadgeText, stage.BadgeTone);

    [Fact]
    public void PathStageLabelsAndCaptions()
    {
        var stage = new PathStageDto
        {
            Icon = "📄",
            Caption = "ЭТрН № 5",
            Status = "Погрузка",
            IsCurrent = true,
            IsDocument = true,
            ExternalId = "e1",
            OccurredAt = new DateTimeOffset(2024, 5, 1, 21, 30, 0, TimeSpan.Zero),
            Signer = new StageActor { Role = "Перевозчик", PersonName = "Петров" },
            Counterparties = [new StageActor { Role = "Получатель", Organization = "ООО Склад" }],
            ProblemKind = "error",
            ProblemActor = " оператор ",
            ProblemAt = new DateTimeOffset(2024, 5, 2, 9, 0, 0, TimeSpan.FromHours(3)),
        };
        Assert.Equal("📄  ЭТрН № 5 · Погрузка  ← сейчас", stage.Line);
        // Labels are shown at UTC+3, so 21:30 UTC becomes 00:30 the next day, and 09:00 at +03
        // stays 09:00.
        Assert.Equal("02.05.24 00:30", stage.OccurredLabel);
        Assert.Equal("Подписал: Петров (Перевозчик)", stage.SignerCaption);
        Assert.Equal("Для: Получатель: ООО Склад", stage.PartiesCaption);
        // The problem actor is trimmed, and a missing reason reads as "без пояснения".
        Assert.Equal("ЭТрН № 5 — Ошибка: без пояснения. оператор, 02.05.24 09:00", stage.ProblemSummary);
        Assert.True(stage.CanOpen);
        Assert.Equal("сейчас", stage.CurrentMark);

        // An unknown problem kind is summarized as a cancellation. A default OccurredAt counts as
        // absent, and a signer with only a role counts as no signer.
        var bare = new PathStageDto { ProblemKind = "odd", ProblemReason = "дубль", OccurredAt = default(DateTimeOffset), Signer = new StageActor { Role = "Р" } };
        Assert.Equal("Отмена: дубль", bare.ProblemSummary);
        Assert.Equal((false, false, false, string.Empty), (bare.HasOccurredAt, bare.HasSigner, bare.CanOpen, bare.PartiesCaption));
    }

    [Fact]
    public void EventConnectionAndLogCaptions()
    {
        var at = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // The caption uses the machine's local time zone, so the expected text is computed rather
        // than fixed.
        var local = at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        var item = new EventItemDto { OccurredAt = at, ExternalId = "e1", Name = "Received", StageCaption = "Погрузка" };
        Assert.Equal(local + " · e1 · Received · Погрузка", item.Caption);
        // A document number and change title replace the external id and event name; a change body
        // then replaces everything after the time.
        item.DocumentNumber = "ЭТрН 5";
        item.ChangeTitle = "Поступила ЭТрН";
        Assert.Equal(local + " · ЭТрН 5 · Поступила ЭТрН · Погрузка", item.Caption);
        item.ChangeBody = "Заказ 1: подписана";
        Assert.Equal(local + " · Заказ 1: подписана", item.Caption);

        Assert.Equal(string.Empty, new EventItemDto().InnAndComment);
        Assert.Equal("коммент", new EventItemDto { Comment = "коммент" }.InnAndComment);
        Assert.Equal("7700000001", new EventItemDto { Inn = "7700000001", Comment = "" }.InnAndComment);
        Assert.Equal("7700000001 · коммент", new EventItemDto { Inn = "7700000001", Comment = "коммент" }.InnAndComment);

        // A disabled connection is marked "(выкл.)" and lists its INNs.
        Assert.Equal("Офис (выкл.) · 7700000001, 7700000002", new ConnectionItemDto { DisplayName = "Офис", Inns = ["7700000001", "7700000002"] }.Caption);
        Assert.Equal("Офис", new ConnectionItemDto { DisplayName = "Офис", Enabled = true }.Caption);

        // Sent entries show only the message, with direction matched ignoring case. Received
        // entries add the status when not OK, plus the duration.
        Assert.Equal("поставлено", new OperatorLogItemDto { Direction = "SENT", Message = "поставлено", Ok = false, HttpStatus = 500 }.ResultLabel);
        Assert.Equal("500 · сбой · 12 мс", new OperatorLogItemDto { Direction = "received", Message = "сбой", Ok = false, HttpStatus = 500, DurationMs = 12 }.ResultLabel);
        Assert.Equal("ок · 12 мс", new OperatorLogItemDto { Direction = "received", Message = "ок", Ok = true, HttpStatus = 200, DurationMs = 12 }.ResultLabel);
    }

    [Fact]
    public async Task NullCallLogReturnsEmptyPages()
    {
        var page = await NullOperatorCallLog.Instance.ListAsync(2, 10, CancellationToken.None, changesOnly: true);
        Assert.Equal((2, 10, 0, 0), (page.Page, page.PageSize, page.TotalCount, page.TotalPages));
        Assert.Empty(page.Items);

        // TotalPages rounds up: 21 rows at 10 per page is 3. A zero page size gives 0 instead of
        // dividing by zero.
        Assert.Equal(3, new OperatorCallLogPage { TotalCount = 21, PageSize = 10 }.TotalPages);
        Assert.Equal(2, new OperatorCallLogPage { TotalCount = 20, PageSize = 10 }.TotalPages);
        Assert.Equal(0, new OperatorCallLogPage { TotalCount = 20, PageSize = 0 }.TotalPages);
    }

    [Fact]
    public void ProviderIdsStartWithALowercaseLetter()
    {
        // After the leading lowercase letter, digits and hyphens are allowed, including a trailing
        // hyphen.
        Assert.True(ProviderIdRules.IsValid("fsnet-2"));
        Assert.True(ProviderIdRules.IsValid("edo-"));
        foreach (var bad in new[] { "2fsnet", "FSNET", "fs_net", " ", "" })
            Assert.False(ProviderIdRules.IsValid(bad));
    }
}
