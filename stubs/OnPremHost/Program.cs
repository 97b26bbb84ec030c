// Stand-in for the office host program, which is not part of this code. It serves only what the
// client libraries use: sessions at /v1/session, the SignalR hub at /v1/hub (presence and pushed
// feed batches) and /v1/feed, where a caller posts a batch in place of the host's own sync.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ETRNMonitor.Core.OnPrem;
using Microsoft.AspNetCore.SignalR;

namespace ETRNMonitor.OnPremHost;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the stand-in; <c>--urls</c> (default http://127.0.0.1:7431) and <c>--SiteToken</c> (required).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(OnPremUri.DefaultLoopback.ToString());
        var siteToken = builder.Configuration["SiteToken"];
        if (string.IsNullOrWhiteSpace(siteToken))
            throw new InvalidOperationException("Set the site token: --SiteToken <token>.");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<HostState>();

        var app = builder.Build();
        app.MapPost("/v1/session", (SessionRequestDto request, HostState state) =>
        {
            if (!string.Equals(request.SiteToken, siteToken, StringComparison.Ordinal))
                return Results.Unauthorized();
            var session = new Session(request.ClientId ?? Guid.NewGuid(), request.DisplayName ?? string.Empty);
            var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            state.Sessions[accessToken] = session;
            return Results.Ok(new SessionResponseDto { ClientId = session.ClientId, AccessToken = accessToken });
        });
        app.MapPost("/v1/feed", async (OfficeChangeBatchDto batch, IHubContext<OfficeHub> hub) =>
        {
            await hub.Clients.All.SendAsync("FeedUpdated", batch);
            return Results.Accepted();
        });
        app.MapHub<OfficeHub>("/v1/hub");
        return app;
    }
}

public sealed record Session(Guid ClientId, string DisplayName);

/// <summary>Issued access tokens and what each hub connection views.</summary>
public sealed class HostState
{
    public ConcurrentDictionary<string, Session> Sessions { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, DocumentViewerDto> Viewers { get; } = new(StringComparer.Ordinal);
}

public sealed class OfficeHub(HostState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        var header = http?.Request.Headers.Authorization.ToString() ?? string.Empty;
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : http?.Request.Query["access_token"].ToString();
        if (string.IsNullOrEmpty(token) || !state.Sessions.TryGetValue(token, out var session))
        {
            await Clients.Caller.SendAsync("Rejected", "Неизвестный токен доступа.");
            Context.Abort();
            return;
        }

        Context.Items[nameof(Session)] = session;
        await base.OnConnectedAsync();
    }

    public Task ViewDocument(Guid connectionId, string externalId, string? journeyId)
    {
        var session = (Session)Context.Items[nameof(Session)]!;
        state.Viewers[Context.ConnectionId] = new DocumentViewerDto
        {
            ClientId = session.ClientId,
            ConnectionId = connectionId,
            ExternalId = externalId,
            DisplayName = session.DisplayName,
        };
        return PublishPresence();
    }

    public Task LeaveDocument() => state.Viewers.TryRemove(Context.ConnectionId, out _) ? PublishPresence() : Task.CompletedTask;

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await LeaveDocument();
        await base.OnDisconnectedAsync(exception);
    }

    private Task PublishPresence() => Clients.All.SendAsync("PresenceUpdated", state.Viewers.Values.ToArray());
}
