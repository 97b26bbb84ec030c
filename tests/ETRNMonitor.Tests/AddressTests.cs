using ETRNMonitor.Core;
using ETRNMonitor.Core.Configuration;
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.Tests;

public class AddressTests
{
    [Fact]
    public void HttpsUriChecks()
    {
        Assert.True(HttpsUri.IsHttps(new Uri("https://edo.example/doc")));
        Assert.False(HttpsUri.IsHttps(new Uri("http://edo.example/doc")));
        Assert.Throws<ArgumentException>(() => HttpsUri.RequireHttps(new Uri("/relative", UriKind.Relative), "url"));

        // Plain http is accepted for an agent API base only on localhost; any other host must use
        // https.
        Assert.NotNull(HttpsUri.RequireAgentApiBase(new Uri("http://localhost:8080/"), "url"));
        Assert.Throws<ArgumentException>(() => HttpsUri.RequireAgentApiBase(new Uri("http://edo.example/"), "url"));

        // Blank text maps to null, but a non-https or unparsable address throws instead of being
        // ignored.
        Assert.Null(HttpsUri.ParseOptional(" "));
        Assert.Equal("https://edo.example/pdf", HttpsUri.ParseOptional("https://edo.example/pdf")!.ToString());
        Assert.Throws<ArgumentException>(() => HttpsUri.ParseOptional("http://edo.example/pdf"));
        Assert.Throws<ArgumentException>(() => HttpsUri.ParseOptional("not a url"));
    }

    [Fact]
    public void WithoutQueryParameterDropsEveryMatch()
    {
        // Matching ignores case, removes every occurrence and keeps a valueless parameter such as
        // b.
        var url = new Uri("https://edo.example/list?a=1&Cursor=x&b&cursor=y");
        Assert.Equal("https://edo.example/list?a=1&b", HttpsUri.WithoutQueryParameter(url, "cursor").ToString());
        // Removing the only parameter also drops the question mark.
        Assert.Equal("https://edo.example/list", HttpsUri.WithoutQueryParameter(new Uri("https://edo.example/list?cursor=1"), "cursor").ToString());
        var untouched = new Uri("https://edo.example/list?a=1");
        // When nothing matches, the same Uri instance comes back.
        Assert.Same(untouched, HttpsUri.WithoutQueryParameter(untouched, "cursor"));
        Assert.Throws<ArgumentException>(() => HttpsUri.WithoutQueryParameter(untouched, " "));
    }

    [Fact]
    public void AgentOptionsResolveChannelAndOverrides()
    {
        var env = new Dictionary<string, string?>();
        string? Read(string name) => env.GetValueOrDefault(name);

        // "local" normalizes to the production channel, so FromEnvironment gives the production
        // license base.
        env[AgentCoreOptions.SiteChannelEnvironmentVariable] = "local";
        var options = AgentCoreOptions.FromEnvironment(Read);
        Assert.Equal(AgentCoreOptions.Production.LicenseApiBaseUrl, options.LicenseApiBaseUrl);
        Assert.Equal(AgentCoreOptions.ProductionChannel, AgentCoreOptions.NormalizeChannel("local"));

        // Resolve with a null channel gives the default local URL here, while a padded, mixed-case
        // name still selects production.
        var local = AgentCoreOptions.Resolve(null, getEnvironmentVariable: Read, allowChoice: true);
        Assert.Equal(new Uri(AgentCoreOptions.DefaultLocalUrl), local.UpdatesApiBaseUrl);
        var production = AgentCoreOptions.Resolve(" Production ", getEnvironmentVariable: Read, allowChoice: true);
        Assert.Equal(new Uri(AgentCoreOptions.DefaultProductionUrl), production.LicenseApiBaseUrl);

        // An override replaces only its own base URL; the other keeps the channel default.
        env[AgentCoreOptions.UpdatesApiBaseEnvironmentVariable] = "https://updates.example/";
        var overridden = AgentCoreOptions.FromEnvironment(Read);
        Assert.Equal(AgentCoreOptions.Production.LicenseApiBaseUrl, overridden.LicenseApiBaseUrl);
        Assert.Equal(new Uri("https://updates.example/"), overridden.UpdatesApiBaseUrl);

        // An override that is not an absolute https URL throws rather than falling back.
        env[AgentCoreOptions.LicenseApiBaseEnvironmentVariable] = "not a url";
        Assert.Throws<ArgumentException>(() => AgentCoreOptions.FromEnvironment(Read));
        env[AgentCoreOptions.LicenseApiBaseEnvironmentVariable] = "http://license.example/";
        Assert.Throws<ArgumentException>(() => AgentCoreOptions.FromEnvironment(Read));
    }

    [Fact]
    public void OnPremUriParsesHostsAndPorts()
    {
        // A bare host is trimmed and gets the http scheme and default port 7431.
        Assert.True(OnPremUri.TryParseHostBase(" office-pc ", out var bare));
        Assert.Equal("http://office-pc:7431/", bare.ToString());
        // On failure the out value is DefaultLoopback, not null.
        Assert.False(OnPremUri.TryParseHostBase("ftp://office-pc/", out var rejected));
        Assert.Equal(OnPremUri.DefaultLoopback, rejected);
        Assert.False(OnPremUri.TryParseHostBase("http://", out _));

        // An IPv6 literal is bracketed. An out-of-range port such as 99999 falls back to
        // DefaultPort, but a host that already carries a port is refused.
        Assert.True(OnPremUri.TryFromHostPort("::1", "7500", out var ipv6));
        Assert.Equal("[::1]", ipv6.Host);
        Assert.Equal(7500, ipv6.Port);
        Assert.True(OnPremUri.TryFromHostPort("office-pc", "99999", out var fallback));
        Assert.Equal(OnPremUri.DefaultPort, fallback.Port);
        Assert.False(OnPremUri.TryFromHostPort("office-pc:7500", "7500", out _));

        // A bare host is shown with the default port; text with a scheme is returned as given.
        Assert.Equal("office-pc  порт 7431", OnPremUri.FormatEndpoint("office-pc"));
        Assert.Equal("ftp://x", OnPremUri.FormatEndpoint("ftp://x"));
        Assert.True(OnPremUri.IsLoopback(new Uri("http://localhost:7431/")));
        Assert.False(OnPremUri.IsLoopback(new Uri("http://office-pc:7431/")));
        // The relative path is appended to the base path, not resolved against the root.
        Assert.Equal("http://office-pc:7431/base/v1/hub", OnPremUri.Api(new Uri("http://office-pc:7431/base"), "/v1/hub").ToString());
        Assert.Throws<ArgumentException>(() => OnPremUri.Api(bare, " "));
    }

    [Fact]
    public void ReconnectCandidatesAreOrderedAndDeduplicated()
    {
        // Port 0 in an announcement means the configured port, 7500, is used.
        var announcements = new[]
        {
            new HostLocatorAnnouncement { Port = 0, MachineName = "OFFICE-PC", Addresses = ["office-pc", "host-b.lan"] },
            new HostLocatorAnnouncement { Port = 7600, Addresses = ["host-b.lan"] },
        };
        // Expected order: the configured URL, the fallback host, then announced addresses. A host
        // and port already listed is dropped, ignoring case, so office-pc and OFFICE-PC add
        // nothing.
        var candidates = HostReconnectCandidates.Build("http://office-pc:7500/", "host-a.lan", announcements);
        Assert.Equal(
            ["http://office-pc:7500/", "http://host-a.lan:7500/", "http://host-b.lan:7500/", "http://host-b.lan:7600/"],
            candidates.Select(item => item.ToString()));

        // With no configured URL, the fallback host gets the default port.
        var unconfigured = HostReconnectCandidates.Build("", "host-a.lan");
        Assert.Equal("http://host-a.lan:7431/", Assert.Single(unconfigured).ToString());
    }

    [Fact]
    public void LocatorMessagesRoundTripAndRejectForeignOnes()
    {
        var hostId = Guid.NewGuid();
        // The machine name is trimmed on the way through.
        var announce = HostLocatorProtocol.Announce(hostId, 7431, " office-pc ", ["host-a.lan"]);
        Assert.True(HostLocatorProtocol.TryParse(HostLocatorProtocol.Encode(announce), out var parsed));
        var announcement = HostLocatorProtocol.ToAnnouncement(parsed!);
        Assert.Equal((hostId, 7431, "office-pc"), (announcement.HostId, announcement.Port, announcement.MachineName));
        Assert.Equal(["host-a.lan"], announcement.Addresses);

        Assert.True(HostLocatorProtocol.TryParse(HostLocatorProtocol.Encode(HostLocatorProtocol.Query(hostId)), out var query));
        Assert.True(HostLocatorProtocol.IsQueryFor(query!, hostId));
        Assert.False(HostLocatorProtocol.IsQueryFor(query!, Guid.NewGuid()));
        // A query carries no addresses, so its announcement has an empty list.
        Assert.Empty(HostLocatorProtocol.ToAnnouncement(query!).Addresses);

        bool Parses(string json) => HostLocatorProtocol.TryParse(System.Text.Encoding.UTF8.GetBytes(json), out _);
        // Kind and product are matched ignoring case. Another version, an empty host id, a foreign
        // or null product, an announce with port 0, an unknown kind and malformed JSON are all
        // refused.
        Assert.True(Parses($$"""{"v":1,"kind":"QUERY","product":"etrn monitor","hostId":"{{hostId}}"}"""));
        Assert.False(Parses($$"""{"v":2,"kind":"query","product":"ETRN Monitor","hostId":"{{hostId}}"}"""));
        Assert.False(Parses($$"""{"v":1,"kind":"query","product":"ETRN Monitor","hostId":"{{Guid.Empty}}"}"""));
        Assert.False(Parses($$"""{"v":1,"kind":"query","product":"Other","hostId":"{{hostId}}"}"""));
        Assert.False(Parses($$"""{"v":1,"kind":"announce","product":"ETRN Monitor","hostId":"{{hostId}}","port":0}"""));
        Assert.False(Parses($$"""{"v":1,"kind":"hello","product":"ETRN Monitor","hostId":"{{hostId}}"}"""));
        Assert.False(Parses("{not json"));
        Assert.False(Parses($$"""{"v":1,"kind":"query","product":null,"hostId":"{{hostId}}"}"""));
    }
}
