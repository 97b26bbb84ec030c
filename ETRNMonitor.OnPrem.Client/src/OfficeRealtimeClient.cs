/*
 * Maintains a SignalR connection to a host's hub, turns hub messages into .NET events and a viewer
 * list, and remembers which document this client is viewing. StartAsync first stops any earlier
 * connection, then builds a new one with automatic reconnect, registers handlers, starts it and
 * resends the remembered selection. The same resend runs after each reconnect. ViewDocumentAsync
 * and LeaveDocumentAsync only record the selection while disconnected, so that stored selection is
 * the state shared with the reconnect path.
 */
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.OnPrem.Client;

public sealed class OfficeRealtimeClient : IOfficeRealtimeClient, IAsyncDisposable
{
    public const string HubPath = "/v1/hub";

    private HubConnection? _connection;
    private string? _accessToken;
    private Guid? _viewingConnectionId;
    private string? _viewingExternalId;
    private string? _viewingJourneyId;

    public event EventHandler<OfficeChangeBatchDto>? FeedUpdated;
    public event EventHandler? PresenceChanged;
    public event EventHandler<string>? Rejected;
    public event EventHandler? ConnectionLost;
    public event EventHandler? Reconnected;

    public IReadOnlyList<DocumentViewerDto> Viewers { get; private set; } = [];
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;
    public Guid? SelfClientId { get; set; }

    public async Task StartAsync(Uri hostUrl, string accessToken, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hostUrl);
        await StopAsync();
        _accessToken = accessToken;
        var hubUrl = OnPremUri.Api(hostUrl, HubPath);
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The lambda reads the field whenever a token is needed, so reconnects use
                // whatever token is stored at that moment.
                options.AccessTokenProvider = () => Task.FromResult(_accessToken);
                // Requests from this connection bypass any system proxy.
                options.HttpMessageHandlerFactory = _ => new SocketsHttpHandler { UseProxy = false };
            })
            .WithAutomaticReconnect()
            .Build();
        _connection.On<OfficeChangeBatchDto>("FeedUpdated", batch =>
        {
            if (batch != null) FeedUpdated?.Invoke(this, batch);
        });
        _connection.On<IReadOnlyList<DocumentViewerDto>>("PresenceUpdated", viewers =>
        {
            Viewers = viewers ?? [];
            PresenceChanged?.Invoke(this, EventArgs.Empty);
        });
        _connection.On<int, int>("SeatsUpdated", (_, _) => { });
        _connection.On<string>("Rejected", message =>
            Rejected?.Invoke(this, string.IsNullOrWhiteSpace(message) ? "Хост отклонил канал." : message));
        // Handlers capture this specific connection, and the ReferenceEquals checks compare it
        // with the current one. Once StopAsync or a later StartAsync replaces it, events from the
        // old connection raise nothing.
        var connection = _connection;
        connection.Reconnected += async _ =>
        {
            if (!ReferenceEquals(_connection, connection)) return;
            await ResendViewingAsync(connection);
            Reconnected?.Invoke(this, EventArgs.Empty);
        };
        connection.Closed += _ =>
        {
            if (ReferenceEquals(_connection, connection)) ConnectionLost?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };
        await connection.StartAsync(cancellationToken);
        await ResendViewingAsync(connection);
    }

    private async Task ResendViewingAsync(HubConnection connection)
    {
        // A resend needs both a connection id and a non-blank external id; otherwise nothing is
        // sent.
        if (_viewingConnectionId is not { } connectionId || string.IsNullOrWhiteSpace(_viewingExternalId)) return;
        try
        {
            await connection.InvokeAsync("ViewDocument", connectionId, _viewingExternalId, _viewingJourneyId);
        }
        catch (Exception)
        {
        }
    }

    public async Task StopAsync()
    {
        var connection = _connection;
        if (connection is null) return;
        // The field is cleared before disposing, so the Closed handler sees a mismatch and does
        // not raise ConnectionLost for a deliberate stop.
        _connection = null;
        try
        {
            await connection.DisposeAsync();
        }
        catch (Exception)
        {
        }
        // The viewing selection is kept, so the next StartAsync resends it.
        Viewers = [];
    }

    public async Task ViewDocumentAsync(Guid connectionId, string? externalId, string? journeyId, CancellationToken cancellationToken)
    {
        // While disconnected, the selection is only stored and is sent later by
        // ResendViewingAsync.
        if (_connection?.State != HubConnectionState.Connected)
        {
            _viewingConnectionId = connectionId;
            _viewingExternalId = externalId;
            _viewingJourneyId = journeyId;
            return;
        }
        // Repeating the current selection makes no hub call. The fields change only after
        // InvokeAsync succeeds, so a failed call keeps the old selection.
        if (_viewingConnectionId == connectionId && string.Equals(_viewingExternalId, externalId, StringComparison.Ordinal) && string.Equals(_viewingJourneyId, journeyId, StringComparison.Ordinal))
            return;
        await _connection.InvokeAsync("ViewDocument", connectionId, externalId, journeyId, cancellationToken);
        _viewingConnectionId = connectionId;
        _viewingExternalId = externalId;
        _viewingJourneyId = journeyId;
    }

    public async Task LeaveDocumentAsync(CancellationToken cancellationToken)
    {
        if (_connection?.State != HubConnectionState.Connected)
        {
            _viewingConnectionId = null;
            _viewingExternalId = null;
            _viewingJourneyId = null;
            return;
        }
        // With no stored selection, nothing is sent to the hub.
        if (_viewingConnectionId is null) return;
        await _connection.InvokeAsync("LeaveDocument", cancellationToken);
        _viewingConnectionId = null;
        _viewingExternalId = null;
        _viewingJourneyId = null;
    }

    /// <summary>
    /// Lists other viewers of the same external id, excluding SelfClientId. Names are deduplicated
    /// case-insensitively, keeping the first spelling. For example, "Ann", "ann" and "Bob" give
    /// "Ann, Bob".
    /// </summary>
    public string ViewersLabel(Guid connectionId, string externalId) =>
        string.Join(", ", Viewers
            .Where(item => string.Equals(item.ExternalId, externalId, StringComparison.Ordinal) && item.ClientId != SelfClientId)
            .Select(item => item.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray());

    public async ValueTask DisposeAsync() => await StopAsync();
}
