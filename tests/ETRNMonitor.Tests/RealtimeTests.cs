/*
 * Starts the on-prem host in process on a loopback port and connects realtime clients to it over
 * the network. The first test gets two access tokens from the session endpoint, then checks that
 * document presence and a feed snapshot posted over HTTP reach the other client, and that a clean
 * stop raises no connection loss. The second test checks that a token the host never issued is
 * refused with a message.
 */
using System.Net.Http.Json;
using ETRNMonitor.Core;
using ETRNMonitor.Core.OnPrem;
using ETRNMonitor.OnPrem.Client;
using static ETRNMonitor.Tests.Journeys;

namespace ETRNMonitor.Tests;

public class RealtimeTests
{
    /// <summary>
    /// Checks the condition every 20 ms for about ten seconds and then asserts it, so a push that
    /// never arrives fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var elapsed = 0; elapsed < 10_000 && !condition(); elapsed += 20)
            await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task ClientsShareFeedAndPresenceThroughTheHost()
    {
        // Port 0 lets the operating system choose a free port; the real address is read from
        // host.Urls after the host starts.
        await using var host = OnPremHost.Program.Build(["--urls", "http://127.0.0.1:0", "--SiteToken", "site-secret"]);
        await host.StartAsync();
        var hostUrl = new Uri(host.Urls.First());
        using var http = new HttpClient { BaseAddress = hostUrl };

        async Task<SessionResponseDto> Session(string name)
        {
            var response = await http.PostAsJsonAsync("/v1/session", new SessionRequestDto { SiteToken = "site-secret", DisplayName = name });
            return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SessionResponseDto>())!;
        }
        // Each session returns a client id and an access token. The client id is set as
        // SelfClientId on the matching realtime client.
        var (anna, boris) = (await Session("Анна"), await Session("Борис"));

        await using var first = new OfficeRealtimeClient { SelfClientId = anna.ClientId };
        await using var second = new OfficeRealtimeClient { SelfClientId = boris.ClientId };
        var lost = 0;
        first.ConnectionLost += (_, _) => lost++;
        second.ConnectionLost += (_, _) => lost++;
        OfficeChangeBatchDto? pushed = null;
        second.FeedUpdated += (_, batch) => pushed = batch;
        await first.StartAsync(hostUrl, anna.AccessToken, CancellationToken.None);
        await second.StartAsync(hostUrl, boris.AccessToken, CancellationToken.None);
        Assert.True(first.IsConnected && second.IsConnected);

        // Presence is sent with the connection, the document id and the journey id.
        await first.ViewDocumentAsync(Connection, "E1", "O1", CancellationToken.None);
        await Until(() => second.ViewersLabel(Connection, "E1") == "Анна");
        await second.ViewDocumentAsync(Connection, "E2", "O2", CancellationToken.None);
        await Until(() => first.Viewers.Count == 2);
        // The first client's own view of E1 is left out of its label, so the label is empty even
        // though Viewers counts both clients.
        Assert.Equal(string.Empty, first.ViewersLabel(Connection, "E1"));

        // The posted snapshot is the register row built from the Journeys chain and titles, and
        // the host pushes it on to the second client.
        var rows = ShipmentPath.ToListItems(Chain(), Titles());
        (await http.PostAsJsonAsync("/v1/feed", new OfficeChangeBatchDto { Snapshot = true, SyncPhase = "live", Documents = rows })).EnsureSuccessStatusCode();
        await Until(() => pushed is not null);
        var row = Assert.Single(pushed!.Documents);
        Assert.Equal(("O1", "Заказ 101 · ЭТрН 5", "signed"), (row.JourneyId, row.Number, row.Consignment.Tone));
        // The path stages keep their line text through JSON serialisation and the push.
        Assert.Equal(rows[0].PathStages.Select(stage => stage.Line), row.PathStages.Select(stage => stage.Line));

        // Leaving removes that client's viewer entry, so the other client is left with one.
        await first.LeaveDocumentAsync(CancellationToken.None);
        await Until(() => second.Viewers.Count == 1);

        await first.StopAsync();
        await second.StopAsync();
        // A clean stop raises ConnectionLost on neither client.
        Assert.Equal(0, lost);
        Assert.False(first.IsConnected);
    }

    [Fact]
    public async Task HostRejectsTokensItDidNotIssue()
    {
        await using var host = OnPremHost.Program.Build(["--urls", "http://127.0.0.1:0", "--SiteToken", "site-secret"]);
        await host.StartAsync();
        await using var client = new OfficeRealtimeClient();
        string? reason = null;
        client.Rejected += (_, message) => reason = message;

        // StartAsync returns without throwing; the refusal arrives later through the Rejected
        // event, carrying the host's message.
        await client.StartAsync(new Uri(host.Urls.First()), "forged", CancellationToken.None);

        await Until(() => reason is not null);
        Assert.Equal("Неизвестный токен доступа.", reason);
        await client.StopAsync();
    }
}
