/*
 * Tests the office client: the JSON settings store, which keeps the site token in the secret store
 * instead of in the file, its loopback wrapper, the OfficeFeed cache and the lookup of the host
 * executable. The feed tests drive a MemoryGateway. They enqueue batches for pulls, push batches
 * or raise change notices, and then check the recorded since values, the row order, the watermark
 * and which events were reported as new.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using ETRNMonitor.Core.OnPrem;
using ETRNMonitor.OnPrem.Client;

namespace ETRNMonitor.Tests;

public class OfficeClientTests
{
    [Fact]
    public async Task SettingsRoundTripWithTokenInSecretStore()
    {
        using var paths = new TempAppDataPaths();
        var secrets = new MemorySecretStore();
        var store = new JsonClientSettingsStore(paths, secrets);
        var clientId = Guid.NewGuid();

        // The token and the host name carry surrounding spaces; both come back trimmed after a
        // save and a load.
        await store.SaveAsync(new ClientSettings { HostUrl = "http://office-pc:7431/", SiteToken = " token-1 ", ClientId = clientId, HostName = " office-pc " });
        var loaded = await store.LoadAsync();

        Assert.Equal(("http://office-pc:7431/", "token-1", clientId, "office-pc"), (loaded.HostUrl, loaded.SiteToken, loaded.ClientId, loaded.HostName));
        Assert.Equal("token-1", secrets.Secrets[OnPremSecretKeys.SiteToken]);
        // The token goes only to the secret store under the SiteToken key, and the settings file
        // on disk must not contain it.
        Assert.DoesNotContain("token-1", await File.ReadAllTextAsync(paths.GetAbsolutePath(JsonClientSettingsStore.ClientFileName)));
        Assert.True(loaded.IsBound);
        Assert.Equal(new Uri("http://office-pc:7431/"), loaded.ResolveHostUrl());

        // Saving a blank token removes the stored secret instead of keeping the previous one.
        await store.SaveAsync(new ClientSettings { HostUrl = "http://office-pc:7431/", SiteToken = " " });
        Assert.Empty(secrets.Secrets);
    }

    [Fact]
    public async Task TokenInFileMovesToSecretStore()
    {
        using var paths = new TempAppDataPaths();
        var secrets = new MemorySecretStore();
        Directory.CreateDirectory(paths.RootDirectory);
        var file = paths.GetAbsolutePath(JsonClientSettingsStore.ConsoleFileName);
        // The token sits under a lowercase property name, yet loading still picks it up.
        await File.WriteAllTextAsync(file, """{ "HostUrl": "office-pc", "siteToken": "from-file" }""");
        secrets.Secrets["console-token"] = "older";
        // The extra arguments choose the console file name and a custom secret key, so the same
        // class handles a second settings file.
        var store = new JsonClientSettingsStore(paths, secrets, JsonClientSettingsStore.ConsoleFileName, "console-token");

        // Loading moves the token found in the file into the secret store, overwriting the older
        // secret there. It then rewrites the file without the token, and no temporary file is left
        // behind.
        var loaded = await store.LoadAsync();

        Assert.Equal(("office-pc", "from-file"), (loaded.HostUrl, loaded.SiteToken));
        Assert.Equal("from-file", secrets.Secrets["console-token"]);
        Assert.DoesNotContain("from-file", await File.ReadAllTextAsync(file));
        Assert.False(File.Exists(file + ".tmp"));
    }

    [Fact]
    public async Task MissingFileAndUnreadableSecretGiveDefaults()
    {
        using var paths = new TempAppDataPaths();
        // A CryptographicException from the secret store is absorbed and gives an empty token;
        // further down a Win32Exception is absorbed the same way, while an IOException escapes
        // from LoadAsync.
        var secrets = new MemorySecretStore { Broken = new CryptographicException() };
        var store = new JsonClientSettingsStore(paths, secrets);
        var loaded = await store.LoadAsync();
        // With no settings file, loading returns an empty URL, an empty token and no client id.
        Assert.Equal((string.Empty, string.Empty, null), (loaded.HostUrl, loaded.SiteToken, loaded.ClientId));
        Assert.False(loaded.IsBound);
        // ResolveHostUrl throws when the URL is empty instead of returning null.
        Assert.Throws<InvalidOperationException>(() => loaded.ResolveHostUrl());

        secrets.Broken = new Win32Exception();
        Assert.Equal(string.Empty, (await store.LoadAsync()).SiteToken);
        secrets.Broken = new IOException();
        await Assert.ThrowsAsync<IOException>(() => store.LoadAsync());

        // A non-empty HostId alone makes the settings bound, while an empty HostId with an ftp URL
        // leaves them unbound.
        Assert.True(new ClientSettings { HostId = Guid.NewGuid() }.IsBound);
        Assert.False(new ClientSettings { HostId = Guid.Empty, HostUrl = "ftp://x" }.IsBound);
    }

    [Fact]
    public async Task LoopbackStoreAlwaysUsesTheLocalHost()
    {
        using var paths = new TempAppDataPaths();
        var inner = new JsonClientSettingsStore(paths, new MemorySecretStore());
        await inner.SaveAsync(new ClientSettings { HostUrl = "http://office-pc:7431/", SiteToken = "t" });
        // The wrapper replaces the inner store's URL with the loopback address on port 7431, both
        // when loading and when saving. When saving it also writes that address back into the
        // settings object passed in.
        var store = new LoopbackClientSettingsStore(inner);

        Assert.Equal("http://127.0.0.1:7431/", (await store.LoadAsync()).HostUrl);
        var settings = new ClientSettings { HostUrl = "http://elsewhere:1/", SiteToken = "t" };
        await store.SaveAsync(settings);
        Assert.Equal("http://127.0.0.1:7431/", settings.HostUrl);
        Assert.Equal("http://127.0.0.1:7431/", (await inner.LoadAsync()).HostUrl);
    }

    private static readonly Guid Connection = Guid.NewGuid();
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each row uses the journey id as its external id, and the minute sets UpdatedAt, which
    /// decides where the row sorts.
    /// </summary>
    private static DocumentListItemDto Row(string journey, int minute, string? number = null) =>
        new() { ConnectionId = Connection, ExternalId = journey, JourneyId = journey, Number = number, UpdatedAt = T0.AddMinutes(minute) };

    private static EventItemDto Event(string id, int minute, bool notify = false) =>
        new() { ConnectionId = Connection, EventId = id, ExternalId = "E1", Name = "Received", OccurredAt = T0.AddMinutes(minute), Notify = notify };

    /// <summary>
    /// SyncPhase is fixed. serverMinute sets ServerTime, which becomes the watermark for the next
    /// pull when it moves forward.
    /// </summary>
    private static OfficeChangeBatchDto Batch(bool snapshot, int serverMinute, DocumentListItemDto[]? documents = null, EventItemDto[]? events = null) =>
        new() { Snapshot = snapshot, ServerTime = T0.AddMinutes(serverMinute), SyncPhase = "live", Documents = documents ?? [], Events = events ?? [] };

    [Fact]
    public async Task FeedTakesSnapshotThenPullsFromWatermark()
    {
        var gateway = new MemoryGateway();
        var feed = new OfficeFeed(gateway);
        var updates = new List<OfficeFeedUpdate>();
        feed.Updated += (_, update) => updates.Add(update);

        gateway.Batches.Enqueue(Batch(true, 10, [Row("O1", 1), Row("O2", 2)], [Event("ev1", 1), Event("ev2", 2, notify: true)]));
        await feed.EnsureSnapshotAsync(CancellationToken.None);
        // The second call finds the snapshot already taken and sends no request, so only one null
        // since value is recorded.
        await feed.EnsureSnapshotAsync(CancellationToken.None);

        Assert.Equal([null], gateway.Requests);
        Assert.True(feed.HasSnapshot);
        // Rows are ordered by UpdatedAt, newest first: O2 at minute 2 comes before O1 at minute 1.
        Assert.Equal(["O2", "O1"], feed.Documents.Select(row => row.JourneyId));
        var snapshot = Assert.Single(updates);
        Assert.Equal((true, "live"), (snapshot.Snapshot, snapshot.SyncPhase));
        // In this first snapshot only ev2, which has Notify set, is reported as new; ev1 is stored
        // but not reported.
        Assert.Equal(["ev2"], snapshot.NewEvents.Select(item => item.EventId));

        // A change notice pulls from the watermark; a known row is updated in place.
        var known = feed.Documents[1];
        // Of the events only the new ones notify, in OccurredAt order; repeated ev1 and ev2 do not.
        gateway.Batches.Enqueue(Batch(false, 20, [Row("O1", 30, "Заказ 1")], [Event("ev3", 25), Event("ev1", 1), Event("ev2", 2, notify: true), Event("ev4", 22)]));
        // The change notice makes the feed pull straight away, using the snapshot's server time of
        // minute 10 as since.
        gateway.RaiseChanged();
        Assert.Equal([null, T0.AddMinutes(10)], gateway.Requests);
        // O1, now at minute 30, moves to the top, but the feed keeps the same object and
        // overwrites its Number.
        Assert.Same(known, feed.Documents[0]);
        Assert.Equal("Заказ 1", known.Number);
        // ev4 at minute 22 comes before ev3 at minute 25 even though it arrived last, and neither
        // needs Notify outside a snapshot. The feed now holds ev1 to ev4.
        Assert.Equal(["ev4", "ev3"], updates[^1].NewEvents.Select(item => item.EventId));
        Assert.Equal(4, feed.Events.Count);
        // The server time of minute 20 replaces the watermark of minute 10.
        Assert.Equal(T0.AddMinutes(20), feed.Watermark);

        // Nothing new: no Updated, and an older server time leaves the watermark.
        gateway.Batches.Enqueue(Batch(false, 5, events: [Event("ev3", 25)]));
        await feed.PullChangesAsync(CancellationToken.None);
        // Only ev3 arrives and it is already held, so no update is raised; the server time of
        // minute 5 is below 20 and is ignored.
        Assert.Equal(2, updates.Count);
        Assert.Equal(T0.AddMinutes(20), feed.Watermark);

        // While disconnected nothing is fetched.
        gateway.IsConnected = false;
        gateway.RaiseChanged();
        await feed.PullChangesAsync(CancellationToken.None);
        // While IsConnected is false, neither the change notice nor an explicit pull sends a
        // request, so the count stays at three.
        Assert.Equal(3, gateway.Requests.Count);
    }

    [Fact]
    public void PushedBatchesApplyAndResetClearsAll()
    {
        var gateway = new MemoryGateway();
        var feed = new OfficeFeed(gateway);
        var updates = new List<OfficeFeedUpdate>();
        feed.Updated += (_, update) => updates.Add(update);

        // A pushed batch is applied without any request. Because it is not a snapshot, HasSnapshot
        // stays false even though rows arrive.
        gateway.Push(Batch(false, 10, [Row("O1", 1)], [Event("ev1", 1)]));
        Assert.Equal(["ev1"], Assert.Single(updates).NewEvents.Select(item => item.EventId));
        Assert.False(feed.HasSnapshot);

        // A snapshot replaces the rows but does not notify an event already notified.
        gateway.Push(Batch(true, 20, [Row("O2", 2)], [Event("ev1", 1, notify: true)]));
        Assert.Equal(["O2"], feed.Documents.Select(row => row.JourneyId));
        // The earlier push already reported ev1, so the Notify flag in this snapshot does not
        // report it again, and the event list still has one entry.
        Assert.Empty(updates[^1].NewEvents);
        Assert.Single(feed.Events);

        feed.Reset();
        Assert.Equal((false, null, 0, 0), (feed.HasSnapshot, feed.Watermark, feed.Documents.Count, feed.Events.Count));
        // Reset also forgets which events were reported, so the same ev1 counts as new again.
        gateway.Push(Batch(true, 30, events: [Event("ev1", 1, notify: true)]));
        Assert.Single(updates[^1].NewEvents);
    }

    [Fact]
    public async Task FeedWithoutGatewayOnlyApplies()
    {
        // Without a gateway the snapshot and pull calls return having done nothing; only Apply
        // changes the cache.
        var feed = new OfficeFeed();
        await feed.EnsureSnapshotAsync(CancellationToken.None);
        await feed.PullChangesAsync(CancellationToken.None);
        Assert.False(feed.HasSnapshot);

        OfficeFeedUpdate? update = null;
        feed.Updated += (_, value) => update = value;
        // Two rows with the same journey id collapse into one that keeps the later row's Number.
        // Every row in the update is that same cached object.
        feed.Apply(Batch(true, 10, [Row("O1", 1), Row("O1", 2, "второй")]));
        Assert.Equal("второй", Assert.Single(feed.Documents).Number);
        Assert.All(update!.Documents, row => Assert.Same(feed.Documents[0], row));
        // A null batch throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => feed.Apply(null!));
    }

    [Fact]
    public void HostExecutableNextToTheAssemblyIsFoundFirst()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "ETRNMonitor.Host.exe");
        var inHostFolder = Path.Combine(AppContext.BaseDirectory, "host", "ETRNMonitor.Host.exe");
        try
        {
            // With neither file present the lookup returns null. A file in the host subfolder is
            // found, and a file beside the test assembly wins once both exist.
            Assert.Null(HostProcessController.FindHostExecutable());
            Directory.CreateDirectory(Path.GetDirectoryName(inHostFolder)!);
            File.WriteAllText(inHostFolder, string.Empty);
            Assert.Equal(inHostFolder, HostProcessController.FindHostExecutable());
            File.WriteAllText(beside, string.Empty);
            Assert.Equal(beside, HostProcessController.FindHostExecutable());
        }
        finally
        {
            // Cleanup runs even when an assertion fails, so later runs start with neither file
            // present.
            File.Delete(beside);
            Directory.Delete(Path.GetDirectoryName(inHostFolder)!, recursive: true);
        }
    }
}
