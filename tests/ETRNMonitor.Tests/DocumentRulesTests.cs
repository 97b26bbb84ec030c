using ETRNMonitor.Core;
using ETRNMonitor.Core.Licensing;

namespace ETRNMonitor.Tests;

public class DocumentRulesTests
{
    /// <summary>
    /// Each document gets a fresh connection id, so no two tests share one.
    /// </summary>
    private static Document Doc(int? code = null, string? state = null, bool withdrawn = false) => new()
    {
        ConnectionId = Guid.NewGuid(),
        ProviderId = "edo",
        ExternalId = "d1",
        OurParty = new Party { Inn = "7700000001" },
        Counterparty = new Party { Inn = "7700000002" },
        StateCode = code,
        StateName = state,
        IsWithdrawn = withdrawn,
    };

    [Fact]
    public void StatesFollowCancellationThenProblemThenSigned()
    {
        var signed = Doc(code: 4, state: "Подписан");
        Assert.True(Document.IsSigned(signed));
        Assert.False(Document.IsProblem(signed));
        Assert.False(Document.IsCancellation(signed));

        // Cancellation outranks a problem code and a signed code.
        var cancelled = Doc(code: 6, state: "Аннулирован");
        Assert.True(Document.IsCancellation(cancelled));
        Assert.False(Document.IsProblem(cancelled));
        // A withdrawn document is never signed, whatever its code.
        Assert.False(Document.IsSigned(Doc(code: 7, withdrawn: true)));
        Assert.True(Document.IsCancellation(Doc(code: 20)));

        // A problem name outranks a signed code.
        var problem = Doc(code: 3, state: "Ошибка доставки");
        Assert.True(Document.IsProblem(problem));
        Assert.False(Document.IsSigned(problem));
        Assert.True(Document.IsProblem(Doc(code: 9)));
        Assert.False(Document.IsSigned(Doc(code: 1)));
    }

    [Fact]
    public void StateNamesMatchStemsAndIgnoreBlanks()
    {
        // Stems match ignoring case and the ё/е spelling.
        Assert.True(Document.IsCancellationName("Документ удалён"));
        Assert.True(Document.IsCancellationName("удален оператором"));
        Assert.True(Document.IsCancellationName("ОТМЕНЕНА"));
        Assert.True(Document.IsCancellationName("Отозвана"));
        Assert.False(Document.IsCancellationName("  "));
        Assert.False(Document.IsCancellationName("Подписан"));
        Assert.True(Document.IsProblemName("Проблема с подписью"));
        Assert.False(Document.IsProblemName(null));
    }

    [Fact]
    public void CarrierProfileToastsOnlyForTransportDocuments()
    {
        // With no profile, the forwarder assignment toasts. The carrier profile, matched ignoring
        // case and padding, toasts for the note and order but not the forwarder receipt.
        Assert.True(DocumentKinds.AllowsToast(null, DocumentKinds.ForwarderAssignment));
        Assert.True(DocumentKinds.AllowsToast(" Carrier ", DocumentKinds.ConsignmentNote));
        Assert.True(DocumentKinds.AllowsToast("carrier", DocumentKinds.TransportOrder));
        Assert.False(DocumentKinds.AllowsToast("CARRIER", DocumentKinds.ForwarderReceipt));

        // Unknown and blank profiles normalize to forwarder.
        Assert.Equal(LicenseProfiles.Forwarder, LicenseProfiles.Normalize("unknown"));
        Assert.Equal(LicenseProfiles.Carrier, LicenseProfiles.Normalize(" CARRIER "));
        Assert.False(LicenseProfiles.IsCarrier(null));
        Assert.Equal("Перевозчик", LicenseProfiles.Caption("carrier"));
        Assert.Equal("Экспедитор", LicenseProfiles.Caption(""));
    }

    [Fact]
    public void PartyAndStageActorNames()
    {
        // DisplayName trims and falls back to the INN when the name is blank; a blank INN means no
        // identity.
        Assert.Equal("ООО Груз", new Party { Inn = "7700000001", Name = " ООО Груз " }.DisplayName);
        Assert.Equal("7700000001", new Party { Inn = " 7700000001 ", Name = " " }.DisplayName);
        Assert.False(new Party { Inn = " " }.HasIdentity);

        // Who joins person and organization with " · ", and Caption adds the role only when it is
        // not blank.
        var actor = StageActor.FromParty("Отправитель", new Party { Inn = "7700000001", Name = "ООО Груз" }, "Иванов И.И.");
        Assert.Equal("Иванов И.И. · ООО Груз", actor.Who);
        Assert.Equal("Отправитель: Иванов И.И. · ООО Груз", actor.Caption);

        var innOnly = new StageActor { Role = "Получатель", PersonName = " ", Inn = "7700000002" };
        Assert.Equal("7700000002", innOnly.Who);
        Assert.Equal("Получатель", new StageActor { Role = "Получатель" }.Caption);
        Assert.Equal("ООО Груз", new StageActor { Role = " ", Organization = "ООО Груз" }.Caption);
    }

    [Fact]
    public void SyncCursorLiveTailKeepsPreviousValues()
    {
        var party = new Party { Inn = "7700000001" };
        var id = Guid.NewGuid();
        var now = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // A missing cursor, or one whose opaque value is blank, needs a live tail.
        Assert.True(SyncCursorPolicy.NeedsLiveTail(null));
        Assert.True(SyncCursorPolicy.NeedsLiveTail(new SyncCursor { ConnectionId = id, ProviderId = "edo", Party = party, OpaqueValue = " " }));

        var fresh = SyncCursorPolicy.LiveTail(id, "edo", party, now);
        Assert.Equal(now, fresh.CheckpointAt);
        Assert.False(SyncCursorPolicy.NeedsLiveTail(fresh));

        var previous = new SyncCursor { ConnectionId = id, ProviderId = "edo", Party = party, OpaqueValue = "c-7", CheckpointAt = now.AddDays(-1), HasMore = true };
        // With a previous cursor, LiveTail keeps its value, checkpoint and HasMore; only UpdatedAt
        // moves to now.
        var tail = SyncCursorPolicy.LiveTail(id, "edo", party, now, previous);
        Assert.Equal(("c-7", now.AddDays(-1), true, now), (tail.OpaqueValue, tail.CheckpointAt, tail.HasMore, tail.UpdatedAt));
    }
}
